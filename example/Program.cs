/*
 * Builds an order and a customer and prints each as XML to the console.
 */
using System;
using System.Xml.Serialization;
using Example.Schemas;

namespace Example
{
	/// <summary>
	/// 用生成的类创建对象并输出为Xml
	/// </summary>
	class Program
	{
		static void Main()
		{
			order o = new order();
			o.id = 7;
			o.item = new string[]{"book","pen"};
			customer c = new customer();
			c.name = "Li Lei";
			Print(o);
			Print(c);
		}

		static void Print(object value)
		{
			// Runtime type, not object, picks each class's XML mapping.
			new XmlSerializer(value.GetType()).Serialize(Console.Out,value);
			Console.WriteLine();
		}
	}
}

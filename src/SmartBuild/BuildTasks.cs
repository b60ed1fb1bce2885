/*
 * Generates C# classes from a list of XSD files with an external tool, then compiles them into a
 * separate assembly by building a temporary project. Execute reads the include file first, which
 * also fills the reference list. It then runs the tool once per XSD, writes AssemblyInfo.cs and
 * the .csproj from embedded resources, and builds that project in the caller's configuration. The
 * built assembly's path comes back through AssemblyFullName and the HintPath of AssemblyReference.
 */
using System;
using System.Diagnostics;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Microsoft.Build.BuildEngine;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using Microsoft.Build.Tasks;

namespace Com.mileFen.BuildTasks
{
	/// <summary>
	/// 生成XsdCode的MsBuild自定义Task
	/// </summary>
	public class XsdToCodeBuilder:Task
	{
		/// <summary>
		/// Relative default, so it is resolved against the process's current directory unless the
		/// build sets a full path.
		/// </summary>
		private string _xsdCollectionFileName = "xsd.include";
		private string _codeGenTool;
		private string _assemblyName;
		private string _preProjectName;
		private string _preFolder;
		private string _namespace;
		private string _assemblyFullName;
		/// <summary>
		/// Filled from "&amp;" lines by ReadIncludeFile and read by BuildPreProject, so Execute
		/// must read the include file before building.
		/// </summary>
		private string[] references = new string[0];

		/// <summary>
		/// 执行生成
		/// </summary>
		/// <returns></returns>
		public override bool Execute()
		{
			//读取需要输入的所有Xsd文件
			string[] xsdfiles = ReadIncludeFile();
			// A missing include file also lands here, so the task succeeds without generating or
			// building anything.
			if(xsdfiles.Length == 0)
				return true;

			// Creates the Properties folder that CreatePreProject writes AssemblyInfo.cs into,
			// along with PreFolder itself.
			Directory.CreateDirectory(Path.Combine(this.PreFolder,"Properties"));
			// When the tool path does not exist, generation is skipped without a log entry, yet
			// the project is still created and built.
			if(File.Exists(CodeGenTool))
			{
				//依次生成代码文件
				for(int i = 0;i < xsdfiles.Length;i++)
				{
					GenCodeForXsd(xsdfiles[i]);
				}
			}

			//生成主命名空间的项目文件
			string proj = CreatePreProject();
			bool built = BuildPreProject(proj);

			// Any stderr text logged by GenCodeForXsd fails the task even when the build itself
			// succeeded.
			return built && (!base.Log.HasLoggedErrors);
		}

		#region 生成Xsd代码使用的方法
		/// <summary>
		/// 为指定的Xsd文件生成.cs文件
		/// </summary>
		/// <param name="xsdFile">Xsd文件名</param>
		private void GenCodeForXsd(string xsdFile)
		{
			// With a.xsd, namespace N and PreFolder C:\pre\, the arguments are "a.xsd" /c /n:N
			// /o:"C:\pre"; trimming the trailing backslash keeps it from escaping the closing
			// quote.
			string par = "\"" + xsdFile + "\" /c /n:" + this.Namespace;
			par += " /o:\"" + this.PreFolder.TrimEnd('\\') + "\"";

			ProcessStartInfo psInfo = new ProcessStartInfo(CodeGenTool,par);
			psInfo.CreateNoWindow = true;
			psInfo.UseShellExecute = false;
			psInfo.RedirectStandardOutput = true;
			psInfo.RedirectStandardError = true;
			System.Diagnostics.Process p = System.Diagnostics.Process.Start(psInfo); 

			StreamReader out_reader = p.StandardOutput;//截取输出流 
			StreamReader error_reader = p.StandardError;//截取错误信息 
			System.Threading.Tasks.Task<string> errread = error_reader.ReadToEndAsync();//同时读取错误信息, 以免错误流写满时阻塞
			string outText = out_reader.ReadToEnd();
			// stdout is read to its end before waiting on the stderr read, so neither pipe can
			// fill and stall the tool.
			string errText = errread.Result;

			out_reader.Close();
			error_reader.Close();

			// Only stderr content is treated as an error; the process exit code is not examined.
			if(!string.IsNullOrEmpty(errText))
				base.Log.LogError(errText);
			
			if(!string.IsNullOrEmpty(outText))
				base.Log.LogMessage(outText);
		}

		/// <summary>
		/// 读取需要编译的Xsd文件名
		/// </summary>
		/// <returns>返回需要编译的Xsd文件路径数组</returns>
		private string[] ReadIncludeFile()
		{
			if(File.Exists(XsdCollectionFileName))
			{
				ArrayList files = new ArrayList();
				ArrayList refs = new ArrayList();
				string aline = null;			
				
				using(StreamReader reader = File.OpenText(XsdCollectionFileName))
				{
					while(!reader.EndOfStream)
					{
						aline = reader.ReadLine();
						if(string.IsNullOrEmpty(aline)) continue;

						// The first character of each line is a marker that selects how the rest
						// of the line is used.
						string flag = aline.Substring(0,1);
						aline = aline.Replace(flag,"");

						switch (flag)
						{
							// "$" lines are shown as messages, "*" lines are skipped, "@" lines
							// add an existing XSD path, "&" lines add a reference, and other
							// markers are ignored.
							case "$":
								ShowTextMessage(aline);
								break;
							case "*":
								break;
							case "@":
								if(File.Exists(aline))
								{
									files.Add(aline);
								}
								break;
							case "&":
								refs.Add(aline);
								break;
							default:
								break;
						}
					}
					reader.Close();
				}
				// Replaces any earlier reference list on each read.
				references = (string[])refs.ToArray(typeof(string));
				return (string[])files.ToArray(typeof(string));
			}
			return new string[0];
		}

		/// <summary>
		/// 显示文本信息
		/// </summary>
		/// <param name="message"></param>
		private void ShowTextMessage(string message)
		{
			Message msg = new Message();
			msg.BuildEngine = base.BuildEngine;
			msg.Text = message;
			// High importance makes the text show at normal build verbosity.
			msg.Importance = "high";
			msg.Execute();
		}
		#endregion

		#region 生成主命名空间项目文件
		/// <summary>
		/// 创建用编译Xsd.cs文件的项目的项目文件
		/// </summary>
		/// <returns>项目文件路径</returns>
		private string CreatePreProject()
		{
			//根据项目输出目录
			UnloadFileFromResource("BuildTasks.Resource.AssemblyInfo.cs",Path.Combine(this.PreFolder,"Properties","AssemblyInfo.cs"));

			//根据Xsd.cs文件生成项目文件
			string proj = Path.Combine(this.PreFolder,PreProjectName + ".csproj");
			//读取导出模板项目文件
			UnloadFileFromResource("BuildTasks.Resource.CsProject.xml",proj);

			return proj;
		}

		/// <summary>
		/// 用资源中内容创建文件
		/// </summary>
		/// <param name="source"></param>
		/// <param name="destination"></param>
		private void UnloadFileFromResource(string source,string destination)
		{
			// The resources are looked up in the assembly that called this method.
			System.Reflection.Assembly assembly = System.Reflection.Assembly.GetCallingAssembly();
			
			Stream stream = assembly.GetManifestResourceStream(source);
			//读取导出模板项目文件
			using(StreamWriter writer = File.CreateText(destination))
			{
				byte[] byteData = new byte[20480];
				// The file receives whatever a single Read returns into the 20480-byte buffer,
				// decoded as UTF-8.
				int count = stream.Read(byteData,0,byteData.Length);
				string text = System.Text.Encoding.UTF8.GetString(byteData,0,count);
				writer.Write(text);
				writer.Close();
			}
		}

		/// <summary>
		/// 编译项目文件
		/// </summary>
		/// <param name="proj"></param>
		/// <returns></returns>
		private bool BuildPreProject(string proj)
		{
			// Taken from the project that runs this task, so the temporary project builds in the
			// same configuration.
			string config = CurrentProject.GetEvaluatedProperty("Configuration");
			Project project = new Project();
			project.Load(proj);
			project.GlobalProperties.SetProperty("Configuration",config);
			project.GlobalProperties.SetProperty("AssemblyName",AssemblyName);
			project.GlobalProperties.SetProperty("RootNamespace",Namespace);
			// A fresh GUID is set on every build.
			project.GlobalProperties.SetProperty("ProjectGuid",Guid.NewGuid().ToString());
			for(int i=0;i<references.Length;i++)
			{
				project.AddNewItem("Reference",references[i]);
			}
			System.Collections.IDictionary outputs = new System.Collections.Hashtable();
			bool built = project.Build(new string[]{"Build"},outputs);

			// Outputs are keyed by target name; the first item of Build is the compiled assembly,
			// whose path is kept for the output properties.
			ITaskItem[] builtItems = (ITaskItem[])outputs["Build"];
			if(built)
				_assemblyFullName = builtItems[0].ItemSpec;

			// Writes the added reference items back into the generated project file.
			project.Save(proj);
			return built;
		}

		private Project CurrentProject
		{
			get
			{
				// Finds the calling project among those loaded in the global engine by its file
				// path.
				string currPrjFile = base.BuildEngine.ProjectFileOfTaskNode;
				Engine eng = Engine.GlobalEngine;
				Project prj = eng.GetLoadedProject(currPrjFile);
				return prj;
			}
		}
		#endregion

		#region Property

		/// <summary>
		/// xsd包含文件的路径和名称
		/// </summary>
		public string XsdCollectionFileName
		{
			get { return _xsdCollectionFileName; }
			set { _xsdCollectionFileName = value; }
		}

		/// <summary>
		/// XsdCode生成工具
		/// </summary>
		public string CodeGenTool
		{
			get { return _codeGenTool; }
			set { _codeGenTool = value; }
		}

		/// <summary>
		/// 预编译程序集的名称
		/// </summary>
		[Required]
		public string AssemblyName
		{
			get { return _assemblyName; }
			set { _assemblyName = value; }
		}

		/// <summary>
		/// 预编译的项目的文件夹路径
		/// </summary>
		[Required]
		public string PreFolder
		{
			get { return _preFolder; }
			set { _preFolder = value; }
		}

		/// <summary>
		/// 临时创建的项目的名称
		/// </summary>
		[Required]
		public string PreProjectName
		{
			get { return _preProjectName; }
			set { _preProjectName = value; }
		}

		/// <summary>
		/// 项目根命名空间
		/// </summary>
		public string Namespace
		{
			get{ return _namespace;}
			set{ _namespace = value;}
		}

		/// <summary>
		/// 预编译程序集的全名
		/// </summary>
		[Output]
		public string AssemblyFullName
		{
			get{ return _assemblyFullName; }
		}

		/// <summary>
		/// 返回预编译程序集的引用
		/// </summary>
		[Output]
		public ITaskItem AssemblyReference
		{
			get
			{
				TaskItem item = new TaskItem();
				// The version string is fixed; HintPath is the last successful build's path and
				// stays null until Execute has built.
				item.ItemSpec = AssemblyName + ", Version=1.0.0.0, Culture=neutral, PublicKeyToken=null, processorArchitecture=MSIL";
				item.SetMetadata("HintPath",_assemblyFullName);
				item.SetMetadata("SpecificVersion","False");
				return item;
			}
		}
		#endregion
	}
}

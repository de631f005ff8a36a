/*
 * Compiles the C# source file named by the first argument into an in-memory executable and runs
 * its entry point in this same process. Each later argument starting with "-arg:" becomes a
 * program argument, and every other one is appended to the compiler options. Compile errors are
 * printed and return -1. Otherwise a non-null value returned by the entry point becomes the exit
 * code, and any exception prints its chain of messages and returns -1.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Reflection;
using Microsoft.CSharp;

namespace GXExec
{
	class Exec
	{
		static int Main(string[] args)
		{
			if (args.Length == 0)
			{
				Console.WriteLine("Usage: gxexec <sourceName>[<compilerOptions>][-arg:<parameter1> [-arg:<parameter2>]...]");
				Console.WriteLine("   sourceName = source file to compile and execute");
				Console.WriteLine("   compilerOptions = compiler options (-r:system.dll included by default)");
				Console.WriteLine("   parameterN = execution arguments (-arg:arg1 -arg:arg2 -arg:arg3...");
				return -1;
			}

			CSharpCodeProvider provider = new CSharpCodeProvider();
			CompilerParameters parameters = new CompilerParameters
			{
				GenerateExecutable = true,
				GenerateInMemory = true
			};
			parameters.ReferencedAssemblies.Add("System.dll");
			string GX_TEMP_COMPILE_DIR = Environment.GetEnvironmentVariable("GX_TEMP_COMPILE_DIR");
			string TEMP = Environment.GetEnvironmentVariable("TEMP");
			if (!string.IsNullOrEmpty(GX_TEMP_COMPILE_DIR))
			{
				// Surrounding quotes are stripped, and a relative directory is resolved under
				// TEMP, so "gx" becomes TEMP\gx.
				string tempCompileDir = GX_TEMP_COMPILE_DIR.Trim('"');
				if (!Path.IsPathRooted(tempCompileDir))
					tempCompileDir = Path.Combine(TEMP, tempCompileDir);
				if (!Directory.Exists(tempCompileDir))
					Directory.CreateDirectory(tempCompileDir);
				parameters.TempFiles = new TempFileCollection(tempCompileDir);
			}
			int count = 0;
			// Index 0 is the source file, so scanning starts at 1. This first pass only counts the
			// -arg: entries so the array can be sized.
			for (int i = 1; i < args.Length; i++)
			{
				if (args[i].StartsWith("-arg:"))
				{
					++count;
					continue;
				}
				parameters.CompilerOptions += " " + args[i];
			}
			parameters.CompilerOptions += " /nologo";

			string[] execArgs = null;
			if (count > 0)
			{
				int index = 0;
				execArgs = new string[count];
				for (int i = 1; i < args.Length; i++)
				{
					if (args[i].StartsWith("-arg:"))
						execArgs[index++] = args[i].Substring(5, args[i].Length - 5);
				}
			}
			try
			{
				CompilerResults results = provider.CompileAssemblyFromFile(parameters, args[0]);
				if (results.Errors.Count > 0)
				{
					foreach (CompilerError error in results.Errors)
					{
						Console.WriteLine(error.FileName + " - Line:" + error.Line + " - " + error.ErrorText);
					}
					return -1;
				}
				MethodInfo info = results.CompiledAssembly.EntryPoint;
				// An entry point that declares a parameter gets the -arg: values, an empty array when none was given.
				object returnValue = (info.GetParameters().Length > 0) ? info.Invoke(null, new object[] { execArgs ?? new string[0] }) : info.Invoke(null, null);
				if (returnValue != null)
					return (int)returnValue;
				// A void entry point yields null from Invoke, so it exits with 0.
				return 0;
			}
			catch (Exception ex)
			{
				if (ex.InnerException == null)
					Console.WriteLine(ex.Message);
				// Invoke wraps the program's exceptions, so the messages are printed from the
				// outermost to the innermost.
				while (ex.InnerException != null)
				{
					ex = ex.InnerException;
					Console.WriteLine(ex.Message);
				}
				return -1;
			}
		}
	}
}

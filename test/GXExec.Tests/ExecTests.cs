/*
 * Runs the gxexec executable under mono as a child process and checks its exit code and standard
 * output. Each test writes a C# program with Prog, then passes its path and options to Run, which
 * points TEMP, and optionally GX_TEMP_COMPILE_DIR, at the test's own directory. Exit code 255
 * marks both the usage and failure cases here.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace GXExec.Tests
{
	public class ExecTests
	{
		/// <summary>
		/// Climbs five levels from the test output folder to reach the Debug net48 build, so that
		/// build must exist before the tests run.
		/// </summary>
		static readonly string Exe = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "src", "GXExec", "bin", "Debug", "net48", "gxexec.exe");
		/// <summary>
		/// xUnit makes a new instance per test, so each test gets its own temp directory.
		/// </summary>
		readonly string dir = Directory.CreateTempSubdirectory().FullName;
		string gxTempCompileDir;

		string Prog(string source)
		{
			// Every call overwrites the same prog.cs, so a second Prog call replaces the first
			// program.
			string path = Path.Combine(dir, "prog.cs");
			File.WriteAllText(path, source);
			return path;
		}

		(int, string) Run(params string[] args)
		{
			ProcessStartInfo info = new ProcessStartInfo("mono") { RedirectStandardOutput = true };
			info.ArgumentList.Add(Exe);
			foreach (string arg in args)
				info.ArgumentList.Add(arg);
			// Redirecting TEMP lets the last test find a relative compile directory under dir.
			info.Environment["TEMP"] = dir;
			info.Environment["GX_TEMP_COMPILE_DIR"] = gxTempCompileDir;
			using (Process process = Process.Start(info))
			{
				// Reading all output before WaitForExit keeps the child from blocking on a full
				// pipe.
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return (process.ExitCode, output);
			}
		}

		[Fact]
		public void NoArgumentsPrintsUsage()
		{
			(int code, string output) = Run();
			Assert.Equal(255, code);
			Assert.StartsWith("Usage: gxexec <sourceName>", output);
		}

		[Fact]
		public void RunsProgramWithArgumentsInOrderAndReturnsItsExitCode()
		{
			(int code, string output) = Run(Prog("class P { static int Main(string[] a) { System.Console.Write(string.Join(\",\", a)); return 7; } }"), "-arg:a", "-arg:b");
			Assert.Equal(7, code);
			Assert.Equal("a,b", output);
		}

		[Fact]
		public void EntryPointGetsArgumentsOnlyWhenItDeclaresAParameter()
		{
			(int code, string output) = Run(Prog("class P { static void Main(string[] args) { System.Console.WriteLine(args.Length); } }"));
			Assert.Equal(0, code);
			// WriteLine under mono ends the line with a bare line feed.
			Assert.Equal("0\n", output);
			(code, output) = Run(Prog("class P { static void Main() { System.Console.Write(\"ran\"); } }"), "-arg:x");
			Assert.Equal(0, code);
			Assert.Equal("ran", output);
		}

		[Fact]
		public void PassesOtherArgumentsToTheCompiler()
		{
			(int code, string output) = Run(Prog("class P { static void Main() {\n#if GREET\nSystem.Console.Write(\"hi\");\n#endif\n} }"), "-define:GREET");
			Assert.Equal(0, code);
			Assert.Equal("hi", output);
		}

		[Fact]
		public void PrintsCompileErrorsAndRunsNothing()
		{
			string path = Prog("class P { static void Main() { System.Console.Write(\"ran\"); int x = \"s\"; } }");
			(int code, string output) = Run(path);
			Assert.Equal(255, code);
			Assert.StartsWith(path + " - Line:1 - ", output);
			Assert.DoesNotContain("ran", output);
		}

		[Fact]
		public void PrintsExceptionMessagesDownToTheInnermost()
		{
			(int code, string output) = Run(Prog("class P { static void Main() { throw new System.Exception(\"outer\", new System.Exception(\"inner\")); } }"));
			Assert.Equal(255, code);
			Assert.Equal("outer\ninner\n", output);
		}

		[Fact]
		public void CreatesRelativeTempCompileDirUnderTemp()
		{
			// The quotes are part of the value, yet the expected folder is plain sub.
			gxTempCompileDir = "\"sub\"";
			(int code, string output) = Run(Prog("class P { static void Main() { System.Console.Write(\"ok\"); } }"));
			Assert.Equal(0, code);
			Assert.Equal("ok", output);
			Assert.True(Directory.Exists(Path.Combine(dir, "sub")));
		}
	}
}

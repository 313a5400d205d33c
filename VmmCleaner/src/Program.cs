/*
 * Routes assembly resolution to DLLs embedded as manifest resources, silences the console, then
 * runs Worker.Process on each argument, sending its messages to the console writer saved before
 * silencing.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Reflection;

namespace VmmCleaner
{
	class Program
	{
		static void Main(string[] args)
		{
			AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
			{
				string resourceName =
					"VmmCleaner.DLLs." + new AssemblyName(e.Name).Name + ".dll";

				using (var resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName)) {
					// Anything not embedded is left to the runtime.
					if (resourceStream == null) return null;
					byte[] assemblyData = new byte[resourceStream.Length];
					resourceStream.Read(assemblyData, 0, assemblyData.Length);
					return Assembly.Load(assemblyData);
				}
			};

			var oldOut = Console.Out;

			// Anything written through Console after this is discarded; only oldOut reaches the
			// real console.
			Console.SetOut(TextWriter.Null);

			if (args.Length > 0)
				foreach (string movieFile in args) {
					// A failing file is reported and the loop moves on to the next one.
					try { Worker.Process(movieFile, oldOut); }
					catch { oldOut.WriteLine(string.Format("Failed to process file: {0}", movieFile)); }
				}
		}
	}
}

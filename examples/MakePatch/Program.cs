using System;
using ellania.mellaro;

// Builds the patch data of a game build: MakePatch [-v] <build folder>/ <patch folder>/
static class MakePatch
{
	static int Main(string[] args)
	{
		bool verbose = args.Length == 3 && args[0] == "-v";
		if (args.Length != (verbose ? 3 : 2)) {
			Console.Error.WriteLine("usage: MakePatch [-v] <build folder>/ <patch folder>/");
			return 2;
		}
		MellaRo patcher = new MellaRo() { verboseOutput = verbose };
		patcher.CreateFilesTreeHash(args[args.Length - 2], args[args.Length - 1]);
		return 0;
	}
}

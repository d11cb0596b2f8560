/*
 * Resolves assemblies that the runtime cannot find by loading a DLL with the requested simple name
 * from a fixed directory, if that file exists.
 */
using System;
using System.IO;
using System.Reflection;

namespace Library
{
	public class AssemblyResolve
	{
		string Dir;

		public AssemblyResolve (string a_dir)
		{
			Dir = a_dir;
		}
		public Assembly EventHandler (object a_sender, ResolveEventArgs a_args)
		{
			string file = Dir + new AssemblyName(a_args.Name).Name + ".DLL";

			return File.Exists(file) ? AssemblyUtility.Get(file) : null;
		}
	};

	public class AssemblyUtility
	{
		public static Assembly Get (string a_file)
		{
			return Assembly.LoadFrom(a_file);
		}
	};
}

/*
 * Tests ExternalLoad by copying this test assembly into a fresh temporary folder under a module
 * name, so that the Echo, Plain and Boom classes defined here act as modules. The tests cover
 * direct calls, the message for each kind of failure, and a signed round trip through a local Gate
 * over HTTP.
 */
using System;
using System.IO;
using System.Threading;
using Library;
using Xunit;

namespace Echo
{
	public class Echo : External
	{
		public override void DoModule (Packet DataBank, string Action)
		{
			// Echo writes Action, RPath and the callback result into the packet, so the tests can
			// see what the loader passed in. When there is no callback, that part of the text is
			// empty.
			DataBank.MarkupIn("<Packet><Done Data=\"" + Action + RPath + DoAction?.Invoke("hi") + "\" /></Packet>", "Packet");
		}
	};
}

namespace Plain
{
	public class Plain
	{
	};
}

namespace Boom
{
	public class Boom : External
	{
		public override void DoModule (Packet DataBank, string Action)
		{
			Comment = "Boom";
			VNum = "1.2";
			throw new Exception("bang");
		}
	};
}

namespace Tests
{
	public class ExternalTests
	{
		static string Module (string a_name)
		{
			// The trailing slash makes dir + name + ".DLL" a valid path, and the tests expect this
			// exact string back as RPath.
			string dir = Path.GetTempPath() + Path.GetRandomFileName() + "/";

			Directory.CreateDirectory(dir);
			File.Copy(typeof(ExternalTests).Assembly.Location, dir + a_name + ".DLL");

			return dir;
		}

		[Fact]
		public void InvokeRunsModule ()
		{
			string dir = Module("Echo");
			string xml = "<In />";
			Packet bank = new Packet();

			ExternalLoad.Invoke(dir, "Echo", ref xml, "Go");
			ExternalLoad.Invoke(dir, "Echo", bank, "Go", a_command => a_command + "!");

			// The Done element is appended after the existing <In />. With no callback, Data ends
			// at dir.
			Assert.Equal("<In /><Done Data=\"Go" + dir + "\" />", xml);
			Assert.Equal("<Packet><Done Data=\"Go" + dir + "hi!\" /></Packet>", bank.MarkupOut(true));
		}

		[Theory]
		[InlineData("Echo", "Gone", "Cannot load file")]
		[InlineData("Missing", "Missing", "Cannot find class \"Missing\"")]
		[InlineData("Plain", "Plain", "Class \"Plain\" was not derived from Library.External")]
		[InlineData("Boom", "Boom", "Error in class \"Boom\" (Boom Version 1.2) {bang}")]
		public void InvokeReportsFailures (string a_file, string a_name, string a_error)
		{
			// The file is copied under a_file, but the loader asks for a_name, so the Echo row
			// looks for a Gone.DLL that does not exist.
			Exception ex = Assert.Throws<Exception>(() => ExternalLoad.Invoke(Module(a_file), a_name, "Go"));

			Assert.StartsWith("ExternalLoad.Invoke - " + a_error, ex.Message);
		}

		[Fact]
		public void ServiceRunsModuleOnGate ()
		{
			string dir = Module("Echo");
			string url = "http://127.0.0.1:18531/";
			Packet bank = new Packet();

			// The gate runs on a background thread, so its endless accept loop does not keep the
			// test process alive.
			new Thread(new Gate.Gate(url, "key", dir).Run) { IsBackground = true }.Start();
			bank.MarkupIn("<Packet><In>\t1</In></Packet>", "Packet");
			ExternalLoad.Service(null, new ProxySetup(), url, 5000, "Main", "key", "Echo", bank, "Go");

			Assert.Equal("<In>\t1</In><Done Data=\"Go" + dir + "\" />", bank.MarkupOut(false));
			// Signing with a different key makes the gate's check fail, and Service throws the
			// gate's error text with its own prefix.
			Assert.Equal("ExternalLoad.Service - Wrong signature", Assert.Throws<Exception>(() => ExternalLoad.Service(null, new ProxySetup(), url, 5000, "Main", "wrong", "Echo", bank, "Go")).Message);
		}
	};
}

// Stand-in for the remote gate, which can't be had here: it runs modules for ExternalLoad.Service.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Xml;
using Library;

namespace Gate
{
	public class Gate
	{
		HttpListener Listener = new HttpListener();
		string Key;
		string Dir;

		public static void Main (string[] a_args)
		{
			new Gate(a_args[0], a_args[1], a_args[2]).Run();
		}
		public Gate (string a_url, string a_key, string a_dir)
		{
			Key = a_key;
			Dir = a_dir;
			Listener.Prefixes.Add(a_url);
			Listener.Start();
		}
		public void Run ()
		{
			while (true)
			{
				HttpListenerContext context = Listener.GetContext();
				NameValueCollection form = HttpUtility.ParseQueryString(new StreamReader(context.Request.InputStream).ReadToEnd());
				string reply;

				try
				{
					if (form["sig"] != Convert.ToBase64String(new MD5CryptoServiceProvider().ComputeHash(new UTF8Encoding().GetBytes(form["cmd"] + Key))))
						throw new Exception("Wrong signature");

					XmlDocument xml = new XmlDocument();

					xml.LoadXml(form["cmd"]);

					string[] command = xml["Data"]["Command"].GetAttribute("Data").Split(new char[] {' '}, 2);
					Packet bank = new Packet();

					bank.MarkupIn(xml["Data"]["Parameter"]["Bank"].OuterXml, "Bank");
					ExternalLoad.Invoke(Dir, command[0], bank, command[1]);
					reply = "<Bank>" + bank.MarkupOut(false) + "</Bank>";
				}
				catch (Exception ex)
				{
					reply = "<Error Data=\"" + SecurityElement.Escape(ex.Message) + "\" />";
				}

				byte[] data = Encoding.UTF8.GetBytes("<Data>" + reply + "</Data>");

				context.Response.OutputStream.Write(data, 0, data.Length);
				context.Response.Close();
			}
		}
	};
}

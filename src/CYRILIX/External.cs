/*
 * Loads a plugin class from a DLL by reflection and runs it, or sends the same kind of request to
 * a remote service instead. The local path builds the file name from a directory and module name,
 * and expects a class whose name repeats the module name inside a namespace of that name. It
 * requires that class to derive directly from External. It fills in RPath and an optional
 * callback, then calls DoModule with the shared Packet. Failures are gathered into one message and
 * thrown once the assembly resolver has been removed.
 */
using System;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Xml;

namespace Library
{
	public class ExternalLoad
	{
		public static void Invoke (string a_dir, string a_name, string Action) 
		{
			Packet DataBank = new Packet();

			Invoke(a_dir, a_name, DataBank, Action, null);
		}
		public static void Invoke (string a_dir, string a_name, ref string xml, string Action) 
		{
			Packet DataBank = new Packet();

			// The caller's fragment has no root, so it is wrapped in a Packet element; the changed
			// bank is written back into xml afterwards.
			DataBank.MarkupIn("<Packet>" + xml + "</Packet>", "Packet");

			Invoke(a_dir, a_name, DataBank, Action, null);

			xml = DataBank.MarkupOut(false);
		}
		public static void Invoke (string a_dir, string a_name, Packet DataBank, string Action) 
		{
			Invoke(a_dir, a_name, DataBank, Action, null);
		}
		public static void Invoke (string a_dir, string a_name, Packet DataBank, string Action, CallbackExternalAction f_action) 
		{
			string error = string.Empty;
			string file = a_dir + a_name + ".DLL";

			// Registered only while this call runs so that dependencies are looked up in a_dir.
			AssemblyResolve resolve = new AssemblyResolve (a_dir);

			AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler (resolve.EventHandler);

			try
			{
				Assembly assembly = AssemblyUtility.Get(file);

				Type T = assembly.GetType(a_name + "." + a_name);

				if (T == null)
					error = "Cannot find class \"" + a_name + "\" in file \"" + file + "\"";
				else
				{
					// Only the direct base type is checked, so a class that inherits External
					// through another class is rejected.
					if (T.BaseType.FullName == "Library.External")
					{
						FieldInfo VNum = T.GetField("VNum");
						FieldInfo Comment = T.GetField("Comment");
						FieldInfo RPath = T.GetField("RPath");
						FieldInfo DoAction = T.GetField("DoAction");

						MethodInfo Execute = T.GetMethod("DoModule");

						try
						{
							object U = Activator.CreateInstance(T);

							RPath.SetValue(U, a_dir);

							if (f_action != null)
								DoAction.SetValue(U, f_action);

							try
							{
								Execute.Invoke(U, new object[] {DataBank, Action});
							}
							catch (Exception ex)
							{
								// The plugin's own Comment and VNum fields label the failure
								// message.
								error = "Error in class \"" + a_name + "\" (" + Comment.GetValue(U).ToString() + " Version " + VNum.GetValue(U).ToString() + ") {" + ex.GetBaseException().Message + "}";
							}
						}
						catch (Exception ex)
						{
							error = "Cannot make class \"" + a_name + "\" {" + ex.GetBaseException().Message + "}";
						}
					}
					else error = "Class \"" + a_name + "\" was not derived from Library.External";
				}
			}
			catch (Exception ex)
			{
				error = "Cannot load file \"" + file + "\" {" + ex.Message + "}";
			}

			// A new delegate with the same target and method is equal to the one added, so this
			// removes the earlier handler. This step runs on success and on every caught failure.
			AppDomain.CurrentDomain.AssemblyResolve -= new ResolveEventHandler (resolve.EventHandler);

			if (error.Length > 0)
				throw new Exception("ExternalLoad.Invoke - " + error);
		}
		public static void Service (Form Parent, ProxySetup proxy_setup, string the_url, int the_timeout, string the_gate, string the_key, string the_module, Packet DataBank, string Action)
		{
			try 
			{
				// Setup Request
				
				string op = "External";
				string command = the_module + " " + Action;

				// Carriage returns and tabs inside the bank are escaped first, so they survive the
				// stripping of layout whitespace below.
				string cmd = @"<Data>
	<Gate Data=""" + SecurityElement.Escape(the_gate) + @""" />
	<Service Data=""" + SecurityElement.Escape(op) + @""" />
	<Command Data=""" + SecurityElement.Escape(command) + @""" />
	<Parameter>
		<Bank>
" + DataBank.MarkupOut(false).Replace("\r", "&#13;").Replace("\t", "&#9;") + @"		</Bank>
	</Parameter>
</Data>
";

				cmd = cmd.Replace("\r\n", string.Empty);
				cmd = cmd.Replace("\t", string.Empty);

				// The signature is Base64 of MD5 over the final compacted command followed by the
				// key.
				string sig = Convert.ToBase64String(new MD5CryptoServiceProvider().ComputeHash(new UTF8Encoding().GetBytes(cmd + the_key)));

				// Setup Response

				XmlDocument xml_document = new XmlDocument();

				// Invoke Service

				ManagerObj manager = proxy_setup.GetManager();

				manager.Parent = Parent;
				manager.Url = the_url;
				manager.Timeout = the_timeout;

				xml_document.LoadXml(manager.Service(cmd, sig));

				if (xml_document["Data"]["Error"] != null)
					throw new Exception(xml_document["Data"]["Error"].GetAttribute("Data"));

				// Get Databank

				DataBank.Reset();
				// The bank returned by the service replaces the caller's contents.
				DataBank.MarkupIn(xml_document["Data"]["Bank"].OuterXml, "Bank");
			}
			catch (Exception ex)
			{
				throw new Exception("ExternalLoad.Service - " + ex.Message);
			}
		}
	};

	public abstract class External
	{
		public string VNum;
		public string Comment;
		public string RPath;
		public CallbackExternalAction DoAction;

		public External ()
		{
			VNum = string.Empty;
			Comment = string.Empty;
			RPath = string.Empty;
		}
		/// <summary>
		/// The default does nothing; plugins override it and read Action.
		/// </summary>
		public virtual void DoModule (Packet DataBank, string Action)
		{
		}
	};

	public delegate object CallbackExternalAction (string Command);
}

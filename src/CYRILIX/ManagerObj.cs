/*
 * Posts a command and its signature as a URL-encoded form to Url and returns the response body as
 * text. ProxySetup returns a new ManagerObj whose Url and Timeout are unset, so callers must set
 * them before calling Service.
 */
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;

namespace Library
{
	public class ProxySetup
	{
		public ManagerObj GetManager ()
		{
			return new ManagerObj();
		}
	};

	public class ManagerObj
	{
		public Form Parent;
		public string Url;
		public int Timeout;

		public string Service (string a_cmd, string a_sig)
		{
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Url);
			byte[] data = Encoding.UTF8.GetBytes("cmd=" + WebUtility.UrlEncode(a_cmd) + "&sig=" + WebUtility.UrlEncode(a_sig));

			request.Method = "POST";
			request.ContentType = "application/x-www-form-urlencoded";
			request.Timeout = Timeout;

			using (Stream stream = request.GetRequestStream())
				stream.Write(data, 0, data.Length);

			// GetResponse throws a WebException on an error HTTP status instead of returning a
			// body.
			using (StreamReader reader = new StreamReader(request.GetResponse().GetResponseStream()))
				return reader.ReadToEnd();
		}
	};
}

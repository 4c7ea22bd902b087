namespace norveRio {
	using System.Collections.Generic;
	using System.Net;

	public class wHttpClientContext {
		public object requestContent;
		public string requestContentType;
		public int requestTimeout = 10000;
		public List<KeyValuePair<string, string>> requestHeaders = new List<KeyValuePair<string, string>>();
		public HttpStatusCode responseStatusCode;
		public byte[] responseContentBytes;

		public void addRequestHeader(string name, string value) {
			this.requestHeaders.Add(new KeyValuePair<string, string>(name, value));
		}
	}
}

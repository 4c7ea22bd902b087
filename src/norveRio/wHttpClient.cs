namespace norveRio {
	using System;
	using System.Net;
	using System.Net.Http;
	using System.Net.Http.Headers;
	using System.Text;
	using System.Threading.Tasks;

	public static class wHttpClient {
		// POSTs to scheme://domain + path, trying the domains of the set in turn until one answers
		// with an accepted status (200 when accept is null). Never throws: a failure leaves a
		// status other than 200 in the context.
		public static async Task<wHttpClientContext> request(string scheme, wDomainSet domainSet, string path, Func<HttpStatusCode, bool> accept = null, wHttpClientContext context = null) {
			context = context ?? new wHttpClientContext();
			accept = accept ?? (i => i == HttpStatusCode.OK);
			context.responseStatusCode = HttpStatusCode.ServiceUnavailable;
			context.responseContentBytes = null;
			await domainSet.forAnyDomain(async domain => {
				try {
					using (var client = new HttpClient {Timeout = TimeSpan.FromMilliseconds(context.requestTimeout > 0 ? context.requestTimeout : 100000)}) {
						var message = new HttpRequestMessage(HttpMethod.Post, scheme + "://" + domain + path);
						var content = context.requestContent is byte[] bytes ? new ByteArrayContent(bytes)
							: new ByteArrayContent(Encoding.UTF8.GetBytes(context.requestContent as string ?? ""));
						content.Headers.ContentType = MediaTypeHeaderValue.Parse(context.requestContentType ?? "application/x-www-form-urlencoded");
						message.Content = content;
						foreach (var i in context.requestHeaders) {
							message.Headers.TryAddWithoutValidation(i.Key, i.Value ?? "");
						}
						using (var response = await client.SendAsync(message)) {
							context.responseStatusCode = response.StatusCode;
							context.responseContentBytes = await response.Content.ReadAsByteArrayAsync();
						}
					}
				} catch {
					context.responseStatusCode = HttpStatusCode.ServiceUnavailable;
					context.responseContentBytes = null;
				}
				return accept(context.responseStatusCode);
			});
			return context;
		}
	}
}

/*
 * Pairs one HTTP request and its POST body with the context's allDone event, which is reset on
 * construction.
 */
using System.Net;
using System.Threading;

namespace LANDETRO.Common.AutoUpdate.Base
{
	public class RequestState
	{
		public HttpWebRequest Request;
		public string PostData;
		public ManualResetEvent allDone;

		public RequestState(ref CONTEXT context)
		{
			allDone = context.allDone;
			allDone.Reset();
		}
	}
}

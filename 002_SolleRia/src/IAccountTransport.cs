/*
 * Declares one asynchronous send contract that takes a method, a URI, a header dictionary and a
 * text body, and returns an AccountHttpReply.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace SolleRia {
    public interface IAccountTransport { Task<AccountHttpReply> SendAsync(string method, Uri uri, Dictionary<string, string> headers, string body, CancellationToken cancellation); }
}

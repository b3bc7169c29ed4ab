/*
 * Sets the timeout of each request this WebClient creates to 20 seconds, given as 20 * 1000
 * milliseconds.
 */
using System;
using System.Net;

namespace garvafen.ViewModel
{
    public class MyWebClient : WebClient
    {
        protected override WebRequest GetWebRequest (Uri uri)
        {
            WebRequest w = base.GetWebRequest (uri);
            w.Timeout = 20 * 1000;
            return w;
        }
    }
}

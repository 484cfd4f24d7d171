/*
 * Probes a URL with a GET and reports whether it answered 200 within ten seconds; every failure
 * counts as false.
 */
using System;
using System.Net;

namespace Common
{
    public class HttpUtil
    {
        /// <summary>
        /// True when the URL answers 200.
        /// </summary>
        public static bool testUrl(string url)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Timeout = 10000;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    return response.StatusCode == HttpStatusCode.OK;
                }
            }
            catch (Exception)
            {
                // A 404 or other error status throws a WebException from GetResponse, so it also
                // ends here.
                return false;
            }
        }
    }
}

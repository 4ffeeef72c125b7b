using System;
using System.Collections.Generic;
using System.Threading;
using CefSharp;

namespace ElveDex
{
    /// <summary>
    /// Collects the name and value of every cookie it visits.
    /// </summary>
    class CookieMonster : ICookieVisitor
    {
        private readonly ManualResetEvent visitedAll = new ManualResetEvent(false);

        public List<Tuple<string, string>> NamesValues { get; } = new List<Tuple<string, string>>();

        public bool Visit(Cookie cookie, int count, int total, ref bool deleteCookie)
        {
            NamesValues.Add(Tuple.Create(cookie.Name, cookie.Value));
            // count is zero-based, so the last of total cookies has count total − 1. With 3
            // cookies, that is 0, 1, 2.
            if (count == total - 1)
                visitedAll.Set();
            // Returning true keeps the visit going to the next cookie.
            return true;
        }

        public void WaitForAllCookies()
        {
            visitedAll.WaitOne();
        }
    }
}

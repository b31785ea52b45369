/*
 * Maps app links to one of three known page names; every other input, including a link to an
 * unknown page, yields null.
 */
using System;

namespace Recadia {
//the pages a link, a notification or the jump list may open
static class Routes
{
    public static bool Known(string to)
    {
        return to=="inbox"||to=="tasks"||to=="new-task";
    }

    //recadia://go?to=inbox gives "inbox", anything not known gives null
    public static string FromLink(string link)
    {
        if(link==null||!link.StartsWith("recadia://go",StringComparison.OrdinalIgnoreCase)) return null;
        int start=link.IndexOf("to=",StringComparison.Ordinal);
        if(start<0) return null;
        string to=link.Substring(start+3);
        int end=to.IndexOfAny(new[]{'&','#','/'});
        if(end>=0) to=to.Substring(0,end);
        if(!Known(to)) return null;
        return to;
    }
}
}

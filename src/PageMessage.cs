/*
 * Parses small JSON messages from the page into dictionaries and reads length-bounded text fields
 * out of them, so bad input yields null or an empty string instead of an exception.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Recadia {
//messages the page posts to the window, small JSON objects
static class PageMessage
{
    public static Dictionary<string,object> Parse(string json)
    {
        try{
            // Input longer than MaxJsonLength, null or malformed text throws, and the catch
            // returns null, which Text treats like a missing key.
            return new JavaScriptSerializer{MaxJsonLength=16384}.Deserialize<Dictionary<string,object>>(json);
        }catch{
            return null;
        }
    }

    //a text field, cut to max characters, "" when missing or not text
    public static string Text(Dictionary<string,object> message,string key,int max)
    {
        object value;
        if(message==null||!message.TryGetValue(key,out value)) return "";
        string text=value as string;
        if(text==null) return "";
        if(text.Length<=max) return text;
        return text.Substring(0,max);
    }
}
}

// Stand-in for Microsoft.AppCenter.Crashes (App Center crash reporting, a sign-in service not rebuilt here):
// TrackError writes the error to stderr instead of sending it.
using System;
using System.Collections.Generic;

namespace Microsoft.AppCenter.Crashes
{
    public class ErrorAttachmentLog
    {
    }

    public static class Crashes
    {
        public static void TrackError(Exception exception, IDictionary<string, string> properties = null, params ErrorAttachmentLog[] attachments)
        {
            Console.Error.WriteLine("TrackError: " + exception);
        }
    }
}

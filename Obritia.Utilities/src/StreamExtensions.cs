/*
 * Provides helpers for date text, multipart form-data bodies and saving to isolated storage.
 * ToFriendlyTime labels a time as today, yesterday or a short date by comparing the elapsed time
 * with the time since today's and yesterday's midnight. The two WriteMultipartFormData overloads
 * build one body together: the field parts come first, then a file part that closes the body with
 * the final boundary.
 */
using System;
using System.IO;
using System.Text;
using System.IO.IsolatedStorage;

namespace Obritia.Utilities
{
    public static class DateTimeExtensions
    {
        public static string ToUtcTimeString(this DateTime dateTime)
        {
            // Quoting the separators keeps them literal, and the trailing Z holds because the
            // value is converted to UTC first.
            return dateTime.ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'");
        }

        public static string ToFriendlyTime(this string timeString)
        {
            DateTime time;
            if (DateTime.TryParse(timeString, out time))
            {
                // Elapsed time beyond TwoDay means the time falls before yesterday's midnight; at
                // 10:00, OneDay is 10 hours and TwoDay is 34 hours, so 20 hours ago gives 昨天 and
                // 40 hours ago gives a short date.
                string longTime = DateTime.Now - time > TwoDay ? time.ToShortDateString() : "昨天";
                // Anything since today's midnight gives 今天, including a future time, whose
                // difference is negative.
                string result = DateTime.Now - time > OneDay ? longTime : "今天";
                return result;
            }

            // Input that cannot be parsed returns null rather than a label.
            return null;
        }

        private static TimeSpan OneDay { get { return DateTime.Now - DateTime.Today; } }
        // Time since yesterday's midnight, so "昨天" ends at the calendar-day boundary.
        private static TimeSpan TwoDay { get { return OneDay.Add(new TimeSpan(1, 0, 0, 0)); } }
    }

    public static class StreamExtensions
    {
        public const string HeaderTemplate = "--{0}\r\nContent-Disposition: form-data; name=\"{1}\"; filename=\"{2}\"\r\nContent-Type: {3}\r\n\r\n";

        public static void WriteMultipartFormData(this Stream dataStream, Stream streamToWrite,
            string mimeBoundary = "*****", string mimeType = "application/octet-stream", string formKey = "file")
        {
            if (dataStream == null)
                throw new ArgumentNullException("dataStream");

            if (streamToWrite == null)
                throw new ArgumentNullException("streamToWrite");

            if (mimeBoundary == null)
                throw new ArgumentNullException("mimeBoundary");
            if (mimeBoundary.Length == 0)
                throw new ArgumentException("MIME boundary may not be empty.", "mimeBoundary");

            if (mimeType == null)
                throw new ArgumentNullException("mimeType");
            if (mimeType.Length == 0)
                throw new ArgumentException("MIME type may not be empty.", "mimeType");

            if (formKey == null)
                throw new ArgumentNullException("formKey");
            if (formKey.Length == 0)
                throw new ArgumentException("Form key may not be empty.", "formKey");

            // Build the form data specification for the file payload
            string headerTemplate = String.Format(HeaderTemplate, mimeBoundary, formKey, DateTime.Now.ToFileTime().ToString() + ".jpg", mimeType);

            byte[] headerbytes = Encoding.UTF8.GetBytes(headerTemplate);
            streamToWrite.Write(headerbytes, 0, headerbytes.Length);

            // Write the file payload to the form data stream
            var buffer = new byte[1024];
            int bytesRead;
            // Copies from the source's current position in 1 KB chunks until Read returns 0;
            // dataStream is the one read from, and streamToWrite receives the body.
            while ((bytesRead = dataStream.Read(buffer, 0, buffer.Length)) != 0)
            {
                streamToWrite.Write(buffer, 0, bytesRead);
            }

            // Write the trailer
            byte[] lineending = Encoding.UTF8.GetBytes("\r\n");
            // The CRLF ends the payload before the closing boundary, whose trailing -- marks the
            // end of the whole body.
            streamToWrite.Write(lineending, 0, lineending.Length);
            byte[] boundarybytes = Encoding.UTF8.GetBytes(string.Format("--{0}--", mimeBoundary));
            streamToWrite.Write(boundarybytes, 0, boundarybytes.Length);
        }

        public const string FieldTemplate = "--{0}\r\nContent-Disposition: form-data; name=\"{1}\"\r\n\r\n{2}\r\n";

        /// <summary>
        /// Writes each pair as a form-data field part; the file part written next by the overload
        /// above, with the same boundary, completes the body.
        /// </summary>
        public static void WriteMultipartFormData(this System.Collections.Generic.Dictionary<string, string> formFields,
            Stream streamToWrite, string mimeBoundary = "*****")
        {
            foreach (var field in formFields)
            {
                byte[] fieldBytes = Encoding.UTF8.GetBytes(String.Format(FieldTemplate, mimeBoundary, field.Key, field.Value));
                streamToWrite.Write(fieldBytes, 0, fieldBytes.Length);
            }
        }

        public static bool SaveFile(this Stream stream, string filePath)
        {
            if (stream == null) return false;
            // Rewinding needs a seekable stream and saves the data from the start, whatever was
            // read before.
            stream.Position = 0;
            using (var fs = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // An existing file is left untouched and reported as false.
                if (fs.FileExists(filePath))
                    return false;
                using (var isoFileStream = fs.OpenFile(filePath, FileMode.Create))
                {
                    var buffer = new byte[stream.Length];
                    stream.Read(buffer, 0, buffer.Length);
                    isoFileStream.Write(buffer, 0, buffer.Length);
                    return true;
                }
            }
        }

    }

}

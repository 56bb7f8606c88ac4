using System;
using System.IO;

namespace softoken_signing.IVAN
{
    public class ErrorLog
    {
        /// <summary>
        /// Ghi thêm một mục lỗi có ngày giờ (tiêu đề, nội dung, stack trace) vào file log
        /// </summary>
        /// <param name="fileName">Tên file log</param>
        /// <param name="message">Nội dung lỗi</param>
        /// <param name="stackTrace">Stack trace</param>
        /// <param name="title">Tiêu đề</param>
        public static void WriteToErrorLog(string fileName, string message, string stackTrace, string title)
        {
            try
            {
                File.AppendAllText(fileName, string.Format("{0:yyyy-MM-dd HH:mm:ss} {1}{2}{3}{4}{3}{3}",
                    DateTime.Now, title, message, Environment.NewLine, stackTrace));
            }
            catch (Exception)
            {
            }
        }
    }
}

/*
 * Plain data holder of four settable string properties with no logic, defaults or validation; each
 * stays null until assigned.
 */
using System;

namespace softoken_signing.IVAN
{
    public class VersionApp
    {
        #region khai báo các property
        public String vrsTool { get; set; }
        public String nameTool { get; set; }
        public String createTime { get; set; }
        public String copyRight { get; set; }
        #endregion
    }
}

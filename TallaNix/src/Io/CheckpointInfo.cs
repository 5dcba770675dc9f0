/*
 * Holds a timestamp, two boolean markers and a text remark as a plain mutable record; each
 * property reads and writes its backing field directly, with no validation.
 */
using System;

namespace TallaNix.Io
{
    public class CheckpointInfo
    {
        /// <summary>
        /// Stays DateTime.MinValue until it is set.
        /// </summary>
        private DateTime dt;
        private bool flag;
        private bool isAuto;
        private string remark;

        public DateTime Dt
        {
            get { return dt; }
            set { dt = value; }
        }

        public bool Flag
        {
            get { return flag; }
            set { flag = value; }
        }

        public bool IsAuto
        {
            get { return isAuto; }
            set { isAuto = value; }
        }

        public string Remark
        {
            get { return remark; }
            set { remark = value; }
        }
    }
}

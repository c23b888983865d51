/*
 * Holds a named file's raw content and the time it was last modified; System supplies that
 * DateTime.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "TemporaryFiles".</summary>
    public sealed partial class TemporaryFiles
    {
        public string File_Name { get; set; }
        public byte[] Content_Bytes { get; set; }
        public DateTime ModifiedOn_Date { get; set; }
    }
}

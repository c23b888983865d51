/*
 * Holds one row of the CIServerBuilds table. Each row gives a CI build's id, number, URL, date and
 * status text, scoped by SecureResource_Id and Scope_Text, plus an optional id for the last
 * imported build.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "CIServerBuilds".</summary>
    public sealed partial class CIServerBuilds
    {
        public int SecureResource_Id { get; set; }
        public string Scope_Text { get; set; }
        public string CIBuild_Id { get; set; }
        public string CIBuild_Number { get; set; }
        public string CIBuild_Url { get; set; }
        public DateTime? CIBuild_Date { get; set; }
        public string Status_Text { get; set; }
        public int? LastImported_Build_Id { get; set; }
    }
}

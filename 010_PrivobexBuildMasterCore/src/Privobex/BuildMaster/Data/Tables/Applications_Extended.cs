/*
 * Mirrors the Applications_Extended view's columns, which its other partial part builds on.
 * ApplicationConfiguration parses ApplicationConfiguration_Xml on first read, falling back to new
 * defaults; RaftId pairs Raft_Id with Raft_Name or gives the default raft when Raft_Id is null;
 * IsDraft reads Active_Indicator and an Application_Name prefix.
 */
using System;
using Privobex.Data;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the view "Applications_Extended".</summary>
    public sealed partial class Applications_Extended
    {
        public int Application_Id { get; set; }
        public string Application_Name { get; set; }
        public string Application_Description { get; set; }
        public int? ApplicationGroup_Id { get; set; }
        public string ApplicationGroup_Name { get; set; }
        public int? Raft_Id { get; set; }
        public string Raft_Name { get; set; }
        public string BuildNumber_Scheme_Name { get; set; }
        public string ReleaseNumber_Scheme_Name { get; set; }
        /// <summary>
        /// Parsed only on the first read of ApplicationConfiguration, which caches the result, so
        /// changing this afterwards does not refresh the cached settings.
        /// </summary>
        public string ApplicationConfiguration_Xml { get; set; }
        public YNIndicator Active_Indicator { get; set; }
        public DateTime? ModifiedOn_Date { get; set; }
        public string ModifiedBy_User_Name { get; set; }
    }
}

/*
 * Mirrors the BuildNotes_Extended view: the BuildNotes columns with the build's number,
 * application id and release id and name.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the view "BuildNotes_Extended".</summary>
    public sealed partial class BuildNotes_Extended
    {
        public int Build_Id { get; set; }
        /// <summary>
        /// A plain int; nothing in this class assigns or orders it.
        /// </summary>
        public int BuildNote_Sequence { get; set; }
        public string Build_Number { get; set; }
        public int Application_Id { get; set; }
        /// <summary>
        /// Nullable, unlike Application_Id.
        /// </summary>
        public int? Release_Id { get; set; }
        public string Release_Name { get; set; }
        public string Notes_Text { get; set; }
        public DateTime CreatedOn_Date { get; set; }
        public string CreatedBy_User_Name { get; set; }
        /// <summary>
        /// Nullable, unlike CreatedOn_Date.
        /// </summary>
        public DateTime? ModifiedOn_Date { get; set; }
        public string ModifiedBy_User_Name { get; set; }
    }
}

/*
 * Holds one setup template's id, name, configuration text and a Y/N active indicator.
 */
using Privobex.Data;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "SetupTemplates".</summary>
    public sealed partial class SetupTemplates
    {
        public int SetupTemplate_Id { get; set; }
        public string SetupTemplate_Name { get; set; }
        public string SetupTemplate_Configuration { get; set; }
        public YNIndicator Active_Indicator { get; set; }
    }
}

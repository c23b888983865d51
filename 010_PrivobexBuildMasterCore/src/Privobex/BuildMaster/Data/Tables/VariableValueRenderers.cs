/*
 * Holds render text for a variable name, optionally tied to an application group or an application
 * through nullable ids.
 */
namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "VariableValueRenderers".</summary>
    public sealed partial class VariableValueRenderers
    {
        public int VariableValueRenderer_Id { get; set; }
        public string Variable_Name { get; set; }
        public int? ApplicationGroup_Id { get; set; }
        public int? Application_Id { get; set; }
        public string Render_Text { get; set; }
    }
}

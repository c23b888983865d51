using System;

namespace Privobex.BuildMaster.DataModels
{
    /// <summary>A note on a release or a build, as the note lists and editor show it.</summary>
    public interface INoteData
    {
        int Sequence { get; }
        int Application_Id { get; }
        string Release_Name { get; }
        int? Build_Id { get; }
        string Build_Number { get; }
        string Notes_Text { get; }
        DateTime CreatedOn_Date { get; }
        string CreatedBy_User_Name { get; }
        DateTime? ModifiedOn_Date { get; }
        string ModifiedBy_User_Name { get; }
    }
}

/*
 * Pairs a role with a task by id. It carries the role name, the task's name and description, and
 * Y/N indicators for whether the task can be scoped to an application or an environment.
 */
using Privobex.Data;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the view "RoleTasks_Extended".</summary>
    public sealed partial class RoleTasks_Extended
    {
        public int Role_Id { get; set; }
        public string Role_Name { get; set; }
        public int Task_Id { get; set; }
        public string Task_Name { get; set; }
        public string Task_Description { get; set; }
        public YNIndicator Application_Scopeable_Indicator { get; set; }
        public YNIndicator Environment_Scopeable_Indicator { get; set; }
    }
}

/*
 * Carries one row of EventListenerExecutions; listener and occurrence ids are nullable.
 */
namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "EventListenerExecutions".</summary>
    public sealed partial class EventListenerExecutions
    {
        public int Execution_Id { get; set; }
        public int? EventListener_Id { get; set; }
        public int? EventOccurrence_Id { get; set; }
        /// <summary>
        /// Plan text kept as raw bytes.
        /// </summary>
        public byte[] PlanText_Bytes { get; set; }
    }
}

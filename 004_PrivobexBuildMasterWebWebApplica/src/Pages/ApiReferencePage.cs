/*
 * Renders a reference table of the non-internal stored procedures reported by the database. Each
 * procedure is matched by name to a public static method on DB, and that method's parameters are
 * listed as the procedure's inputs. The nested context class runs one of two procedure-info
 * procedures, chosen by whether Postgres is enabled, and reads the rows as StoredProcInfo records.
 * For each record the page adds a full-width heading row with an anchor and the description, then
 * a row showing inputs and output shape. The table is then wrapped in a banner and a bordered
 * container.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Web.Security;
using Privobex.Data;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages
{
    [CanonicalUrl("/reference/api")]
    internal sealed class ApiReferencePage : BuildMasterSimplePage, IPrivilegesValidator
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ApiReferencePage>();

        protected override void CreateChildControls()
        {
            var table = new AhTable(
                new AhTableHeaderRow(
                    "",
                    "Input",
                    "Output"
                )
            );

            // Procedures flagged internal are excluded, and each remaining one adds two table
            // rows.
            foreach (var sp in BuildMaster_GetStoredProcInfo.Execute().Where(dr => dr.Internal_Indicator==false))
            {
                var method = typeof(DB).GetMethod(sp.StoredProc_Name, BindingFlags.Public | BindingFlags.Static);
                // Parameters are read from DB by reflection, and nullable types are unwrapped, so
                // an int? argument named id reads as "id (Int32)". When no matching method exists
                // the result is null and the cell shows none. A method with zero parameters gives
                // an empty cell instead.
                var parameters = method?.GetParameters()?.Select(arg => $"{arg.Name} ({(Nullable.GetUnderlyingType(arg.ParameterType) ?? arg.ParameterType).Name})");

                table.AddRow(
                    new AhTableRow(
                        new AhTableCell(
                            new LiteralHtml($"<a name=\"{sp.StoredProc_Name}\"></a><b>{sp.StoredProc_Name}</b><br />{sp.Description_Text}", false)
                        ) { ColumnSpan = 3 }
                    )
                );
                table.AddRow(
                    new AhTableRow(
                        " ",
                        new LiteralHtml(parameters == null ? "<em>none</em>" : string.Join("<br />", parameters), false),
                        new LiteralHtml(
                            !string.IsNullOrEmpty(sp.OutputPropertyNames_Csv) ? string.Join("<br />", sp.OutputPropertyNames_Csv.Replace(",", ", ")) :
                            sp.ReturnType_Name switch
                            {
                                "DataRow" or "DataTable" or "DataSet" => sp.ReturnType_Name + " (" + sp.DataTableNames_Csv?.Replace(",", ", ") + ")",
                                _ => "<em>none</em>"
                            },
                            false
                        )
                    )
                );
            }

            AhControls.Add(this.MainContent,
                new Banner("BuildMaster API Reference"),
                new ContentContainer(
                    new BorderBox(table)
                )
            );
        }

        /// <summary>
        /// Empty, so this page adds no privilege requirement of its own.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
        }

        #region BuildMaster_GetStoredProcInfo

        /// <summary>
        /// BuildMaster_GetStoredProcInfo
        /// </summary>
        private sealed class BuildMaster_GetStoredProcInfo : BuildMasterDatabaseContext
        {

            private BuildMaster_GetStoredProcInfo()
                : base(false)
            {
            }
            public static IEnumerable<Privobex.Web.Handlers.Api.StoredProcInfo> Execute()
            {
                return StrongDataReader.Read<Privobex.Web.Handlers.Api.StoredProcInfo>(
                    new BuildMaster_GetStoredProcInfo().Execute(
                        SharedConfig.PostgresEnabled ? "__GetStoredProcInfo" : "__BuildMaster_GetStoredProcInfo",
                        Array.Empty<GenericDbParameter>(),
                        DatabaseCommandReturnType.DataReader
                    )
                );
            }


        }

        #endregion
    }
}

/*
 * A page control that builds one input per template variable and gathers the entered values.
 * Values are returned as a dictionary or as a compact XML string. ForPromotion builds the prompts
 * for deploying a build to a pipeline stage. The variables come from that stage, and the context
 * is made from the build's application, release and build ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.DataModels;
using Privobex.Extensibility.VariableTemplates;
using Privobex.Web.Controls;
using Privobex.Web.Editors;

namespace Privobex.BuildMaster.Web.WebApplication.Controls.Variables
{
    internal sealed class VariablePrompts : SimplePageControl
    {
        /// <summary>
        /// Keys are compared case-insensitively, so variables whose names differ only in case share
        /// one input.
        /// </summary>
        private readonly Dictionary<string, VariableTemplateInput> variableValues = new(StringComparer.OrdinalIgnoreCase);

        private VariablePrompts()
        {
        }

        public VariablePrompts(IEnumerable<TemplateVariable> variables, VariableTemplateContext context)
        {
            foreach (var variable in variables)
            {
                // Only the first variable with a given name gets an input, and later duplicates
                // are skipped.
                if (!variableValues.ContainsKey(variable.Name))
                {
                    var input = variable.Type.CreateInput(variable, context);
                    this.Controls.Add(input);
                    variableValues.Add(variable.Name, input);
                }
            }
        }

        /// <summary>
        /// Inputs whose value is null or empty are left out, so a blank field does not appear in
        /// the result.
        /// </summary>
        public Dictionary<string, string> GetVariableValues()
        {
            return variableValues
                .Select(v => new { v.Key, v.Value.Value })
                .Where(k => !string.IsNullOrEmpty(k.Value))
                .ToDictionary(v => v.Key, v => v.Value);
        }

        public string GetVariablesXml()
        {
            var values = this.GetVariableValues();
            // When no input has a value, this returns null rather than an empty Variables element.
            if (values == null || values.Count == 0)
                return null;

            // The XML has the form <Variables><Variable Name="n" Value="v"/>…</Variables>, with no
            // whitespace between elements.
            return new XElement("Variables", values.Select(v => new XElement("Variable", new XAttribute("Name", v.Key), new XAttribute("Value", v.Value)))).ToString(SaveOptions.DisableFormatting);
        }

        public static VariablePrompts ForPromotion(BuildModel buildModel, string stageName)
        {
            // A build without a pipeline gets an empty prompt control with no inputs.
            if (buildModel.Pipeline == null)
                return new VariablePrompts();

            var templateVars = new List<TemplateVariable>();

            // A null list of deploy variables is treated as an empty list.
            templateVars.AddRange(buildModel.Pipeline?.GetDeployVariables(stageName) ?? []);

            var context = new VariableTemplateContext(buildModel.Build.Application_Id, buildModel.Build.Release_Id, buildModel.Build.Build_Id, stageName);
            return new VariablePrompts(templateVars, context);
        }
    }
}

/*
 * Builds the date fields for a pipeline's release date prompts and reads the entered dates back.
 * BuildDateInputs discards and rebuilds every child control whenever Pipeline or Category is
 * assigned and once at construction, so setting either property loses values already entered. A
 * Target field comes first, then one start field per prompt other than "Target", plus an end field
 * for prompts longer than one day. Initial values come from TargetDates when given, otherwise from
 * a projection based on LastRelease. GetValues finds the inputs by the same sanitized IDs, so both
 * methods must build IDs the same way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Pipelines;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    public sealed partial class ReleaseDateEditor : SimplePageControl
    {
        private Pipeline _pipeline;
        private string _category;
        public Pipeline Pipeline
        {
            get { return _pipeline; }
            set
            {
                _pipeline = value;
                BuildDateInputs();
            }
        }
        public IList<ReleaseTargetDates> TargetDates { get; }
        public Releases_Slim LastRelease { get; }
        public string Category
        {
            get { return _category; }
            set
            {
                _category = value;
                BuildDateInputs();
            }
        }

        public ReleaseDateEditor(Pipeline pipeline, Releases_Slim lastRelease, string category = null)
            : this(pipeline, null, lastRelease, category) { }
        public ReleaseDateEditor(Pipeline pipeline, IList<ReleaseTargetDates> targetDates, string category = null)
            : this(pipeline, targetDates, null, category) { }
        /// <summary>
        /// TargetDates takes precedence over LastRelease when filling in values; with neither,
        /// every field starts empty.
        /// </summary>
        public ReleaseDateEditor(Pipeline pipeline, IList<ReleaseTargetDates> targetDates = null, Releases_Slim lastRelease = null, string category = null)
        {
            TargetDates = targetDates;
            LastRelease = lastRelease;
            _category = category;
            _pipeline = pipeline;
            BuildDateInputs();
        }
        void BuildDateInputs()
        {
            // Clearing first keeps a rebuild from adding a second copy of each field.
            this.Controls.Clear();

            // With no pipeline the control has no fields, and GetValues returns an empty
            // dictionary.
            if(_pipeline == null)

                return;
            DateTime? projectedTargetDate = null;
            var ctlTargetDate = new AhDateInput
            {
                Placeholder = "Do not specify a Target date",
                ID = "prompt-Target"
            };
            if(this.TargetDates != null)
            {
                // This branch excludes the projection below, so a TargetDates list with no
                // "Target" entry leaves the field empty.
                ctlTargetDate.Value = toDateOnly(TargetDates.FirstOrDefault(d => d.Target_Name == "Target")?.Start_Date);
            }
            else if(_pipeline.ReleaseIterationDays.HasValue && LastRelease?.Target_Date != null)
            {
                // Example: if the last release targeted day 10 and ReleaseIterationDays is 14, the
                // projected target is day 24.
                projectedTargetDate = LastRelease.Target_Date.Value.AddDays(_pipeline.ReleaseIterationDays.Value);
                ctlTargetDate.Value = DateOnly.FromDateTime(projectedTargetDate.Value);
            }

            this.Controls.Add(new SlimFormField("Release Target:", ctlTargetDate) { Category = _category });

            
            foreach(var prompt in _pipeline.ReleaseDatePrompts)
            {
                // The Target field was already added above; an exact, case-sensitive match on
                // "Target" keeps it from being added twice under the same ID.
                if(prompt.Name.Equals("Target"))
                    continue;
                // For example, "QA Env." becomes "QAEnv"; names that differ only in removed
                // characters end up with the same ID.
                var safeName =  RemoveSpecialCharacter().Replace(prompt.Name, "");// replace special characters except underscore and hyphen
                var ctlStartDate = new AhDateInput
                {
                    Placeholder = $"Do not specify a {prompt.Name} {(prompt.DefaultDuration > 1 ? "start " : "")}date",
                    ID = $"prompt-{safeName}"
                };
                
                
                // if there is a release date bar for the same environment name use that
                var releaseDateBar = TargetDates?.FirstOrDefault(d => d.Target_Name == prompt.Name);
                // When TargetDates is given but has no entry for this prompt, releaseDateBar is
                // null and the field stays empty.
                if(this.TargetDates != null)
                {
                    ctlStartDate.Value = toDateOnly(releaseDateBar?.Start_Date);
                }
                // default to last releases records
                else if(projectedTargetDate != null && prompt.DefaultStartDays != null)
                {
                    // Example: a projected target of day 24 with DefaultStartDays 3 gives a start
                    // of day 27.
                    ctlStartDate.Value = DateOnly.FromDateTime(projectedTargetDate.Value.AddDays(prompt.DefaultStartDays.Value));
                }
                this.Controls.Add(new SlimFormField(prompt.Name + (prompt.DefaultDuration > 1 ? " Start" : "") + ":", ctlStartDate) { Category = _category });
                if(prompt.DefaultDuration != null && prompt.DefaultDuration > 1)
                {
                    var ctlEndInput = new AhDateInput
                    {
                        Placeholder = $"Do not specify a {prompt.Name} end date",
                        ID = $"prompt-{safeName}-end"
                    };
                    // if the release date bar for the same environment name use that
                    if(this.TargetDates != null)
                    {
                        ctlEndInput.Value = toDateOnly(releaseDateBar?.End_Date);
                    }
                    // default to the start date box
                    else if(projectedTargetDate != null && prompt.DefaultStartDays != null)
                    {
                        // The end is the projected start plus DefaultDuration; start day 27 with a
                        // duration of 5 gives day 32.
                        ctlEndInput.Value = DateOnly.FromDateTime(projectedTargetDate.Value.AddDays(prompt.DefaultStartDays.Value)).AddDays(prompt.DefaultDuration.Value);
                    }
                    this.Controls.Add(new SlimFormField(prompt.Name + " End:", ctlEndInput) { Category = _category });

                }
            }

            static DateOnly? toDateOnly(DateTime? dateTime)
            {
                if(!dateTime.HasValue)
                    return null;
                return DateOnly.FromDateTime(dateTime.Value);
            }
         
        }
        

        /// <summary>
        /// Returns dates for environment names as nullable DateTime tuples.
        /// For Target, both values hold the target date.
        /// </summary>
        public IDictionary<string, (DateTime? StartDate, DateTime? EndDate)> GetValues()
        {
            var values = new Dictionary<string, (DateTime? StartDate, DateTime? EndDate)>();
            if(this.Pipeline is not null)
            {
                // Gathers every date input, keyed by ID; ToDictionary requires the IDs to be
                // distinct.
                var dateBars = this.Controls.OfType<SlimFormField>()
                    .SelectMany(ff => ff.Controls.OfType<AhDateInput>())
                    .ToDictionary(i => i.ID);

                // A prompt named "Target" maps to "prompt-Target" here; its entry is then
                // overwritten by the Target handling below.
                foreach(var prompt in this.Pipeline.ReleaseDatePrompts)
                {
                    var baseId = "prompt-" + RemoveSpecialCharacter().Replace(prompt.Name, "");
                    var startControl = dateBars.TryGetValue(baseId, out var start) ? start : null;
                    var endControl = dateBars.TryGetValue(baseId + "-end", out var end) ? end : null;
                    if(startControl is not null || endControl is not null)
                    {
                        // Dates become DateTime values at midnight, with the kind left
                        // unspecified.
                        values[prompt.Name] = (startControl?.Value?.ToDateTime(TimeOnly.MinValue), endControl?.Value?.ToDateTime(TimeOnly.MinValue));
                    }
                    else
                    {
                        // Each prompt name still appears as a key, with both dates null.
                        values[prompt.Name] = (null, null);
                    }
                }

                var ctlTargetDate = dateBars.TryGetValue("prompt-Target", out var target) ? target : null;
                if(ctlTargetDate != null)
                {
                    values["Target"] = (ctlTargetDate.Value?.ToDateTime(TimeOnly.MinValue), ctlTargetDate.Value?.ToDateTime(TimeOnly.MinValue));
                }
                else
                {
                    // Whenever a pipeline is set, "Target" is always present as a key.
                    values["Target"] = (null, null);
                }
            }
            return values;
        }

        /// <summary>
        /// Matches any character other than ASCII letters, digits, underscore and hyphen; those
        /// characters are removed from prompt names to build IDs.
        /// </summary>
        [GeneratedRegex(@"[^a-zA-Z0-9_-]")]
        private static partial Regex RemoveSpecialCharacter();
    }
}

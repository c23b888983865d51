/* The release deployables picker: a deployable is included (checked); one imported from another application
   also names the release of that application it references. The choices are kept as XML in the hidden input,
   which the server reads back (ReleaseDeployablesPicker.GetReleaseDeployables). */
var ReleaseDeployablesPicker = {
    Init: function (args) {
        var releasesOf = {};
        (args.applications || []).forEach(function (a) { releasesOf[a.applicationId] = a.releases || []; });

        var deployables = (args.deployables || []).map(function (d) {
            var imported = d.applicationId !== args.applicationId;
            return {
                id: d.id,
                name: d.name,
                applicationId: d.applicationId,
                applicationName: d.applicationName,
                imported: imported,
                releases: releasesOf[d.applicationId] || [],
                included: ko.observable(!!d.inclusionTypeCode),
                releaseNumber: ko.observable(d.referencedReleaseNumber || undefined)
            };
        });

        function escape(text) {
            return String(text).replace(/&/g, '&amp;').replace(/"/g, '&quot;').replace(/</g, '&lt;').replace(/>/g, '&gt;');
        }

        ko.computed(function () {
            var xml = '<ReleaseDeployables>';
            deployables.forEach(function (d) {
                if (!d.included())
                    return;
                xml += '<ReleaseDeployable Deployable_Id="' + d.id + '"';
                if (d.imported) {
                    xml += ' Referenced_Application_Id="' + d.applicationId + '"';
                    if (d.releaseNumber())
                        xml += ' Referenced_Release_Number="' + escape(d.releaseNumber()) + '"';
                }
                xml += '/>';
            });
            $(args.input).val(xml + '</ReleaseDeployables>');
        });

        ko.applyBindings({ deployables: deployables }, document.getElementById(args.id));
    }
};

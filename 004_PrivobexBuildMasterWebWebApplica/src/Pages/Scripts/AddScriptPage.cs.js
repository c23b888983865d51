// The add-script picker: the editors that can make a script come from the page's GetResults method, asked
// again as the search text changes, each section as the HTML that the method renders.
var AddScript = {
    Init: function (searchSelector, editorsSelector, resultsUrl, raftId, applicationId, folder) {
        var $search = $(searchSelector);
        var $editors = $(editorsSelector);
        var pending = null;
        function load() {
            var query = { SearchString: $search.val() || '' };
            if (raftId != null) query.raftId = raftId;
            if (applicationId != null) query.applicationId = applicationId;
            if (folder != null) query.Folder = folder;
            if (pending) pending.abort();
            pending = $.getJSON(resultsUrl, query).done(function (r) {
                $editors.html([r.recommendedScriptTemplates, r.basicEditors, r.buildEditors, r.deployEditors, r.dockerEditors, r.scriptAssetEditors, r.empty].join(''));
            });
        }
        var timer = null;
        $search.on('input', function () {
            clearTimeout(timer);
            timer = setTimeout(load, 250);
        });
        load();
    }
};

/* Reviewing a script's draft: the committed text beside the draft; Commit writes the draft to the raft, Undo drops
   it; both return to the editor. Init gets (id, editor mode, dark mode, commit URL, delete URL, committed text,
   draft text, editor URL, name, has errors), positionally or as the fields of one tuple. */
var CommitScriptPage = {
    Init: function (id, mode, darkMode, commitUrl, deleteUrl, original, draft, editorUrl, name, hasErrors) {
        if (id && typeof id === 'object') {
            var a = id, rest = a.Rest || {};
            id = a.Item1; mode = a.Item2; darkMode = a.Item3; commitUrl = a.Item4; deleteUrl = a.Item5; original = a.Item6; draft = a.Item7;
            editorUrl = rest.Item1; name = rest.Item2; hasErrors = rest.Item3;
        }
        var $root = $('.commit-script-page').last();
        var withId = function (url) { return url + (url.indexOf('?') < 0 ? '?' : '&') + 'scriptId=' + encodeURIComponent(id); };
        $root.find('.original').text(original || '');
        $root.find('.draft').text(draft || '');
        $root.find('.has-errors').toggle(!!hasErrors);
        $root.find('.back').attr('href', editorUrl);
        var post = function (url) {
            $root.find('.status').text('working...');
            $.ajax({ url: withId(url), type: 'POST' })
                .done(function () { window.location.href = editorUrl; })
                .fail(function (xhr) { $root.find('.status').text(xhr.responseText || xhr.statusText); });
            return false;
        };
        $root.find('.commit').on('click', function () { return post(commitUrl); });
        $root.find('.undo').on('click', function () { return post(deleteUrl); });
    }
};

/* The script editor: the working copy of a script in a text box. Save Draft sends it to the page's Save method,
   Commit writes it to the raft (refused while the script has errors, unless committed anyway); the errors come
   back with their lines. Init gets the page's arguments (id, name, urls, readOnly, errorMessages...). */
var EditScriptPage2 = {
    Init: function (args) {
        var $root = $('.edit-script-page').last();
        var $text = $root.find('.script-text');
        var $errors = $root.find('.script-errors');
        var $status = $root.find('.status');
        var withId = function (url, extra) {
            return url + (url.indexOf('?') < 0 ? '?' : '&') + 'scriptId=' + encodeURIComponent(args.id) + (extra || '');
        };
        var showErrors = function (messages) {
            $errors.empty();
            $.each(messages || [], function (_, m) { $errors.append($('<li />').text(m)); });
        };

        $root.find('.script-name').text(args.name);
        $root.find('.rename').attr('href', args.renameUrl).on('click', function () { return AhModal.Create(args.renameUrl); });
        $root.find('.visual-editor').attr('href', args.visualPlanEditorUrl).toggle(!!args.hasVisualPlanEditor);
        $root.find('.review').attr('href', args.commitUrl).toggle(!args.readOnly);
        $text.prop('readOnly', !!args.readOnly);
        $root.find('.save, .commit').toggle(!args.readOnly);
        showErrors(args.errorMessages);

        $.ajax({ url: withId(args.loadUrl), type: 'POST', dataType: 'text' })
            .done(function (text) { $text.val(text); })
            .fail(function (xhr) { $status.text('not loaded: ' + (xhr.responseText || xhr.statusText)); });

        var save = function (extra, done) {
            $status.text('saving...');
            $.ajax({ url: withId(args.saveUrl, extra), type: 'POST', data: $text.val(), contentType: 'text/plain', processData: false, dataType: 'json' })
                .done(function (result) {
                    showErrors(result.ErrorMessages);
                    $status.text(result.HasUncommitedChanges ? 'draft saved' : 'saved');
                    $root.find('.commit-anyway').toggle((result.ErrorMessages || []).length > 0 && extra !== '');
                    if (done) done(result);
                })
                .fail(function (xhr) { $status.text('not saved: ' + (xhr.responseText || xhr.statusText)); });
            return false;
        };
        $root.find('.save').on('click', function () { return save(''); });
        $root.find('.commit').on('click', function () {
            return save('&commit=true', function (result) { if (!(result.ErrorMessages || []).length) $status.text('committed'); });
        });
        $root.find('.commit-anyway').on('click', function () {
            return save('&commit=true&force=true', function () { $status.text('committed with errors'); });
        });
    }
};

/* The configuration file editor: one text box per instance and template; Save opens the save window for the changed ones
   and, when it closes with { Notes, Releases }, sends the texts as i_<instance name> with the notes and releases to the
   page's SaveConfigFile method, which stores the changed ones as one new version; then the page loads again, as the window asks. */
function BmInitializeEditConfigurationFilePage(args) {
    var $root = $('.edit-config-file').last();
    var $instances = $root.find('.instances');
    $root.find('.file-path').text(args.filePath);
    $root.find('.description').text(args.description || '');
    var modal = function (selector, url) {
        $root.find(selector).attr('href', url).on('click', function () { return AhModal.Create(url, { refreshOnClose: true }); });
    };
    modal('.edit-file', args.editFileUrl);
    modal('.create-instance', args.createInstanceUrl);
    modal('.create-template', args.createTemplateUrl);
    $.each((args.templates || []).concat(args.instances || []), function (_, i) {
        $instances.append($('<div class="instance" />').append(
            $('<h3 />').append($('<a />').attr('href', i.url).text(i.name).on('click', function () { return AhModal.Create(i.url, { refreshOnClose: true }); })),
            $('<textarea rows="12" spellcheck="false" style="width: 100%; font-family: monospace;" />').attr('data-instance', i.name).text(i.configData)));
    });
    $root.find('.save').on('click', function () {
        var data = { configFileId: args.configurationFileId }, changed = [];
        $instances.find('textarea').each(function () {
            data['i_' + $(this).attr('data-instance')] = this.value;
            if (this.value !== this.defaultValue) changed.push($(this).attr('data-instance'));
        });
        return AhModal.Create(args.saveUrl + '&ModifiedInstances=' + encodeURIComponent(JSON.stringify(changed)), { onClose: function (closed) {
            if (!closed.result) return;
            data.notes = closed.result.Notes;
            data.releases = closed.result.Releases;
            $root.find('.status').text('saving...');
            $.ajax({ url: args.saveConfigFileUrl, type: 'POST', data: data })
                .done(function () { window.location.reload(); })
                .fail(function (xhr) { $root.find('.status').text('not saved: ' + (xhr.responseText || xhr.statusText)); });
        } });
    });
}

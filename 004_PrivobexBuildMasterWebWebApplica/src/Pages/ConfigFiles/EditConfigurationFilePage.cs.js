/* The configuration file editor: one text box per instance and template; Save sends the changed ones to the page's
   SaveConfigFile method as i_<instance name>, which stores them as one new version. */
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
            $('<textarea rows="12" spellcheck="false" style="width: 100%; font-family: monospace;" />').attr('data-instance', i.name).val(i.configData)));
    });
    $root.find('.save').on('click', function () {
        var data = { configFileId: args.configurationFileId, notes: $root.find('.notes').val() };
        $instances.find('textarea').each(function () { data['i_' + $(this).attr('data-instance')] = $(this).val(); });
        $root.find('.status').text('saving...');
        $.ajax({ url: args.saveConfigFileUrl, type: 'POST', data: data })
            .done(function () { $root.find('.status').text('saved'); })
            .fail(function (xhr) { $root.find('.status').text('not saved: ' + (xhr.responseText || xhr.statusText)); });
        return false;
    });
}

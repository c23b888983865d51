/* The configuration files of an application: loaded from the control's GetConfigFiles method, one row per file
   with its instances and links to edit, deploy, see its versions and its deployment history. */
function BmConfigFileList_Init(args) {
    var $root = $('#' + args.containerId).find('.config-file-list');
    var $body = $root.find('tbody');
    var link = function (url, text, modal) {
        var $a = $('<a />').attr('href', url).text(text);
        if (modal) $a.on('click', function () { return AhModal.Create(url, { refreshOnClose: true }); });
        return $a;
    };
    var load = function () {
        $.ajax({
            url: args.ajaxUrl, type: 'POST', dataType: 'json',
            data: { applicationId: args.applicationId, includeInactive: $root.find('.show-inactive').prop('checked') ? 'true' : 'false', configurationFileConfigTypeCode: args.filterConfigurationFileConfigTypeCode || '' }
        }).done(function (result) {
            $body.empty();
            $.each(result.configFiles || [], function (_, f) {
                var actions = $('<td />');
                if (f.permissions && f.permissions.canEdit) actions.append(link(f.editUrl, 'edit'), ' ');
                if (f.permissions && f.permissions.canDeploy) actions.append(link(f.deployUrl, 'deploy', true), ' ');
                actions.append(link(f.versionsUrl, 'versions'), ' ');
                if (args.canViewConfigurationFileDeployments) actions.append(link(f.historyUrl, 'history'));
                $body.append($('<tr />').toggleClass('inactive', !f.active).append(
                    $('<td />').append($('<b />').text(f.name), $('<div class="description" />').text(f.description || '')),
                    $('<td />').text($.map(f.instances || [], function (i) { return i.name + (i.isTemplate ? ' (template)' : ''); }).join(', ')),
                    $('<td />').text(f.deployedDate ? f.deployedDate + (f.deployedServer ? ' to ' + f.deployedServer : '') : 'never'),
                    actions));
            });
            if (!(result.configFiles || []).length)
                $body.append($('<tr />').append($('<td colspan="4" />').text('There are no configuration files.')));
            $root.find('.inactive-count').text(result.inactiveConfigFileCount);
            $root.find('.inactive').toggle(result.inactiveConfigFileCount > 0);
        }).fail(function (xhr) {
            $body.empty().append($('<tr />').append($('<td colspan="4" />').text('Error loading configuration files: ' + (xhr.responseText || xhr.statusText))));
        });
    };
    $root.find('.show-inactive').on('change', load);
    load();
}

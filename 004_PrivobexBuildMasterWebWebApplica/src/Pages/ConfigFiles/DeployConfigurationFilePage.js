/// The target step of DeployConfigurationFilePage: a folder tree of the server chosen in the select, read through
/// /_h/file-browser (path "/" gives the server's roots); choosing a folder puts its path in the directory box.
function DeployConfigurationFilePage_Init(serverSelectId, directoryInputId) {
    var $server = $('#' + serverSelectId);
    var $directory = $('#' + directoryInputId);
    var $tree = $('<div>').css({ maxHeight: '15em', overflow: 'auto' }).insertAfter($directory);

    $tree.jstree({
        core: {
            force_text: true,
            data: function (node, callback) {
                // "/" asks for the roots, so a root folder "/" (a Linux server's) is listed as "/."
                var path = node.id === '#' ? '/' : node.data.path === '/' ? '/.' : node.data.path;
                $.post('/_h/file-browser', { serverId: $server.val(), path: path })
                    .done(function (entries) {
                        callback.call(this, $.map(entries || [], function (e) {
                            return { text: e.name, data: { path: e.path }, children: true };
                        }));
                    }.bind(this))
                    .fail(function () { callback.call(this, []); }.bind(this));
            }
        }
    }).on('select_node.jstree', function (e, data) {
        $directory.val(data.node.data.path);
    });

    $server.on('change', function () {
        $tree.jstree(true).refresh();
    });
}

// The uploader: the upload button sends each chosen file, one after another, as the body of a request to the
// upload handler, with its name, the subdirectory, the raft and the application in the query string, and lists
// what the handler answered for each.
var FineUploaderControl = {
    Init: function (args) {
        var $container = $('#' + args.uploadContainerId);
        var $files = $container.parent().find('.fine-uploader-files');
        var $list = $('<ul class="fine-uploader-results"></ul>').appendTo($container);
        $('#' + args.buttonId).on('click', function (e) {
            e.preventDefault();
            var files = $.makeArray($files[0].files);
            $list.empty();
            (function next() {
                var file = files.shift();
                if (!file)
                    return;
                var $item = $('<li></li>').text(file.name + ': uploading...').appendTo($list);
                var query = $.param({
                    qqfilename: file.name,
                    Path: $('#' + args.pathId).val() || '',
                    RaftId: $('#' + args.raftId).val() || '',
                    ApplicationId: args.applicationId == null ? '' : args.applicationId
                });
                $.ajax({ url: args.endpoint + '?' + query, type: 'POST', data: file, processData: false, contentType: 'application/octet-stream', dataType: 'json' })
                    .done(function (r) { $item.text(file.name + ': ' + (r.success ? 'uploaded' : r.error)).addClass(r.success ? 'success' : 'error'); })
                    .fail(function (x) { $item.text(file.name + ': ' + (x.responseText || x.statusText)).addClass('error'); })
                    .always(next);
            })();
        });
    }
};

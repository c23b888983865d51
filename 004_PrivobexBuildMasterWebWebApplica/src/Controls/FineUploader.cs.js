/* The FineUploader control: files chosen with its "Select files" button are listed in the upload container and, when
   the page's upload button is pressed, sent to the endpoint one request each, the file as the request's body and its name
   (qqfilename), the subdirectory (Path), the raft (RaftId) and the application (ApplicationId) in the query string, as
   the upload handler reads them; each file's line then says whether it was stored or gives the handler's error. */
var FineUploaderControl = {
    Init: function (args) {
        var $container = $('#' + args.uploadContainerId).addClass('fine-uploader-control');
        var $select = $('<div class="fine-uploader-select">Select files</div>').appendTo($container);
        var $files = $('<ul class="fine-uploader-files"></ul>').appendTo($container);
        var lines = {};
        var uploader = new qq.FineUploaderBasic({
            button: $select[0],
            autoUpload: false,
            request: { endpoint: args.endpoint, forceMultipart: false, paramsInBody: false },
            callbacks: {
                onSubmitted: function (id, name) {
                    lines[id] = $('<li></li>').text(name).appendTo($files);
                },
                onComplete: function (id, name, result) {
                    var ok = !!(result && result.success);
                    lines[id].toggleClass('success', ok).toggleClass('error', !ok)
                        .text(name + (ok ? ': uploaded' : ': ' + ((result && result.error) || 'the upload failed')));
                }
            }
        });
        $('#' + args.buttonId).on('click', function (e) {
            e.preventDefault();
            var params = { Path: $('#' + args.pathId).val() || '', RaftId: $('#' + args.raftId).val() };
            if (args.applicationId != null)
                params.ApplicationId = args.applicationId;
            uploader.setParams(params);
            uploader.uploadStoredFiles();
        });
    }
};

/* Sends the chosen export (an uploaded .ahdbexp file, or the path of one on the server) to the page's Import method,
   then asks the page's Restart method to restart the server and import that file; the page then shows the import's
   progress as the restarted server reports it. */
var ImportDatabasePage = {
    importDatabase: function (d) {
        var source = $('#' + d.selectID).val();
        var form = new FormData();
        form.append('uploadType', source);
        if (source === 'file') {
            form.append('filename', $('#' + d.textInputID).val());
        } else {
            var files = $('#' + d.fileInputID)[0].files;
            if (files && files.length)
                form.append('file', files[0]);
        }
        var $error = $('#' + d.errorBlockID).hide();
        $('#' + d.submitButtonID).hide();
        $('#status').show();
        $('#upload-status').text('Sending the export...');
        $.ajax({ url: d.importUrl, type: 'POST', data: form, processData: false, contentType: false, dataType: 'json' })
            .done(function (result) {
                $('#upload-status').text('Restarting to import ' + result.filename + '...');
                $.post(d.restartUrl + (d.restartUrl.indexOf('?') < 0 ? '?' : '&') + 'path=' + encodeURIComponent(result.filename))
                    .always(function () { setTimeout(function () { window.top.location.reload(); }, 5000); });
            })
            .fail(function (xhr) {
                $('#status').hide();
                $('#' + d.submitButtonID).show();
                $error.text(xhr.responseText || xhr.statusText).show();
            });
    }
};

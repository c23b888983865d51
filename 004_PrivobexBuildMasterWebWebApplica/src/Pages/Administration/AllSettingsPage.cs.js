/* The advanced settings page: one row per setting; a changed value is sent to the page's ChangeSetting method and
   the row shows whether it was saved or why it was refused. Init gets (administration URL, restart URL, change URL,
   settings), positionally or as the fields of one object. */
var AdvancedSettingsPage = {
    Init: function (adminUrl, restartUrl, changeUrl, settings) {
        if (adminUrl && typeof adminUrl === 'object') {
            var a = adminUrl;
            adminUrl = a.Item1; restartUrl = a.Item2; changeUrl = a.Item3; settings = a.Item4;
        }
        var $root = $('.advanced-settings');
        var $body = $root.find('tbody');
        $.each(settings || [], function (_, s) {
            var $input;
            if (s.type === 'bool') {
                $input = $('<input type="checkbox" />').prop('checked', s.value === 'True' || s.value === 'true');
            } else if (s.type === 'enum') {
                $input = $('<select />');
                $.each(s.values, function (_, v) { $input.append($('<option />').val(v).text(v)); });
                $input.val(s.value);
            } else if (s.type === 'list') {
                $input = $('<textarea rows="3" />').val(s.value || '');
            } else {
                $input = $('<input type="text" />').val(s.value || '');
            }
            var $status = $('<span class="status" />');
            var $row = $('<tr />').attr('data-name', s.name).toggleClass('read-only', !!s.readOnly)
                .append($('<td />').text(s.name), $('<td />').append($input), $('<td />').append($status));
            if (s.readOnly) {
                $input.prop('disabled', true);
                $row.hide();
            }
            $input.on('change', function () {
                var value = $input.is(':checkbox') ? ($input.prop('checked') ? 'true' : 'false') : $input.val();
                $status.text('saving...');
                $.ajax({ url: changeUrl, type: 'POST', data: { name: s.name, newValue: value } })
                    .done(function () { $status.text('saved'); })
                    .fail(function (xhr) { $status.text('not saved: ' + (xhr.responseText || xhr.statusText)); });
            });
            $body.append($row);
        });
        $root.find('.show-all').on('change', function () {
            $body.find('tr.read-only').toggle($(this).prop('checked'));
        });
        $root.find('.restart').on('click', function () {
            if (confirm('Restart BuildMaster now?')) {
                $.post(restartUrl).always(function () { window.location = adminUrl; });
            }
            return false;
        });
    }
};

// The release picker: a Select2 drop-down of releases, each with its pipeline's name and colour (data-wfnam,
// data-wfcol). The "Create..." option (data-url) is never the value: picking it goes to the release page,
// which comes back to this page when the release is made.
function inedobmx_ReleasePicker(id) {
    var $select = $('#' + id);
    $select.find('option[data-url]').prop('disabled', false);

    function format(option) {
        var name = option.element && option.element.getAttribute('data-wfnam');
        if (!option.id || !name)
            return option.text;
        var color = option.element.getAttribute('data-wfcol');
        return $('<span></span>').text(option.text + ' ').append($('<span class="pipeline-block color"></span>').css('background-color', color || '').text(name));
    }

    $select.select2({ width: '100%', templateResult: format, templateSelection: format });
    $select.on('select2:selecting', function (e) {
        var element = e.params.args.data.element;
        var url = element && element.getAttribute('data-url');
        if (url) {
            e.preventDefault();
            $select.select2('close');
            window.location.href = url;
        }
    });
}

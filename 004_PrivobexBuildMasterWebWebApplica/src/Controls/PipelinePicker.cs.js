// The pipeline picker: a Select2 drop-down whose options show each pipeline in its colour (data-color).
function inedobmx_WorkflowPicker(id) {
    function format(option) {
        var color = option.element && option.element.getAttribute('data-color');
        if (!option.id || !color)
            return option.text;
        return $('<span class="pipeline-block color"></span>').css('background-color', color).append($('<span class="name"></span>').text(option.text));
    }
    $('#' + id).select2({ width: '100%', templateResult: format, templateSelection: format });
}

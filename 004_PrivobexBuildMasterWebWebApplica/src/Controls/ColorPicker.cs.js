// The colour box: a colour chooser beside the hex text box. A colour chosen there is written into the box, and a
// colour typed into the box (#rgb or #rrggbb) shows in the chooser.
$.fn.ColorPicker = function () {
    return this.each(function () {
        var text = $(this);
        var chooser = $('<input type="color" />').insertAfter(text);
        function show() {
            var v = $.trim(text.val());
            if (/^#[0-9A-Fa-f]{3}$/.test(v))
                v = '#' + v[1] + v[1] + v[2] + v[2] + v[3] + v[3];
            if (/^#[0-9A-Fa-f]{6}$/.test(v))
                chooser.val(v.toLowerCase());
        }
        chooser.on('input change', function () { text.val(chooser.val()); });
        text.on('input change', show);
        show();
    });
};

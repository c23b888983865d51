// The pending changes of one instance: the page writes its stored version into the diff editor's left side; the text being
// edited (the instance's box on the edit page under the save window that opened this one) goes into the right side.
function BmPendingDiffsPage_Init(args) {
    var source = window.opener && window.opener.parent;
    var box = source && Array.prototype.filter.call(source.document.getElementsByTagName('textarea'), function (t) { return t.getAttribute('data-instance') === args.InstanceName; })[0];
    if (!box)
        return;
    (function fill() {
        var models = window.monaco ? monaco.editor.getModels() : [];
        if (models.length < 2)
            return setTimeout(fill, 100);
        models[1].setValue(box.value);
    })();
}

// The deployment preview: the text comes from the deploy page that opened this window (its getConfigText, and
// getNewConfigText when the changes are shown) and goes into the page's file viewer or, for the changes, into its
// diff editor (the existing file on the left, the file to be deployed on the right).
function BmDeployDiffsPage_Init(args) {
    var source = window.opener;
    if (!source || !source.getConfigText)
        return;
    var texts = [source.getConfigText(args.instanceName)];
    if (args.showDiff && source.getNewConfigText)
        texts.push(source.getNewConfigText(args.instanceName));
    (function fill() {
        var models = window.monaco ? monaco.editor.getModels() : [];
        if (models.length < texts.length)
            return setTimeout(fill, 100);
        texts.forEach(function (text, i) { models[i].setValue(text); });
    })();
}

// The execution's log as a tree of scopes: a scope's heading opens and closes it, and a scope whose entries were
// not sent with the page asks for them (the page's GetLogEntries) the first time it opens.
var BmOtterScriptExecutionDetailsPage = {
    Init: function (args) {
        $(function () {
            $('.execution-details-list').on('click', 'h1.expandable', function () {
                var $li = $(this).closest('li[data-scopeseq]');
                var $container = $li.children('.template-container');
                $li.toggleClass('collapsed');
                if ($li.hasClass('collapsed') || $container.children('.log-entry-container').length)
                    return;
                $.getJSON(args.logEntriesUrl, { executionId: args.executionId, scopeSequence: $li.attr('data-scopeseq') }).done(function (entries) {
                    var $pre = $('<pre />');
                    $.each(entries, function (_, e) {
                        $pre.append($('<span />').addClass(e.cssClass).attr('id', 'S' + e.scopeSeq + '.' + e.seq).text(e.text), '<br />');
                    });
                    $container.empty().append($('<div class="log-entry-container" />').append($pre));
                });
            });
        });
    }
};

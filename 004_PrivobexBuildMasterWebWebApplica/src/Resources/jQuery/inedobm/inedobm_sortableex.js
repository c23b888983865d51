// Rows that the user drags into another order: $(table).inedobm_sortableex(url, { identifiers, ajaxData, items, handle }).
// When a row is dropped in another place, it posts to the URL the row's identifier (id), the identifier of the row
// whose place it took (swappedId) and its new index (idx), with ajaxData; if that fails, it shows the error and
// reloads the page to show the order as it is stored.
(function ($) {
    $.fn.inedobm_sortableex = function (url, options) {
        options = options || {};
        return this.each(function () {
            var table = $(this);
            table.find(options.items).each(function (i) { $(this).data('sortableId', (options.identifiers || [])[i]); });
            table.sortable({
                items: options.items,
                handle: options.handle,
                axis: 'y',
                start: function (e, ui) { ui.item.data('startIndex', table.find(options.items).index(ui.item)); },
                update: function (e, ui) {
                    var rows = table.find(options.items).not('.ui-sortable-placeholder');
                    var from = ui.item.data('startIndex'), to = rows.index(ui.item);
                    if (from === to)
                        return;
                    var swapped = rows.eq(to > from ? to - 1 : to + 1);
                    $.post(url, $.extend({}, options.ajaxData, { id: ui.item.data('sortableId'), swappedId: swapped.data('sortableId'), idx: to }))
                        .fail(function (xhr) { alert(xhr.responseText || 'The new order could not be saved.'); window.location.reload(); });
                }
            });
        });
    };
})(jQuery);

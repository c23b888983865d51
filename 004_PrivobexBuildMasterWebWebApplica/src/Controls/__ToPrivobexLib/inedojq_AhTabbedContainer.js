// The tabbed container: its first child is the row of tabs, the panels follow in the same order. One panel shows at
// a time, the one of the selected tab (the first when none is selected); a click on a tab shows its panel.
(function ($) {
    $.fn.inedojq_TabbedContainer = function () {
        return this.each(function () {
            var $tabs = $(this).children('ul.tabs').children('li');
            var $panels = $(this).children('div');
            function select(index) {
                $tabs.removeClass('selected').eq(index).addClass('selected');
                $panels.hide().eq(index).show();
            }
            $tabs.each(function (index) {
                $(this).children('a').on('click', function () { select(index); return false; });
            });
            select(Math.max(0, $tabs.index($tabs.filter('.selected'))));
        });
    };
})(jQuery);

// The pipeline's page: a click on a stage in the timeline shows only that stage's box below it; a second click
// on the same stage shows every stage again. Bound on the document, so it holds when the stages are rendered anew.
var PipelineOverviewPage = {
    Init: function () {
        $(document).on('click', '.timeline4 .item[data-name]', function () {
            var item = $(this), name = item.attr('data-name'), showAll = item.hasClass('selected');
            $('.timeline4 .item[data-name]').removeClass('selected');
            $('.pipeline-stage-container').each(function () {
                $(this).toggle(showAll || $(this).attr('data-name') === name);
            });
            item.toggleClass('selected', !showAll);
        });
    }
};

// The manual approvals of a stage: clicking an approval that the user may give posts it back with its comments;
// clicking the cross of a received approval deletes it. The hidden input carries the approval's index.
(function ($) {
    $.fn.ManualApprovalChecklist = function () {
        return this.each(function () {
            var hidden = $(this).children('input[type=hidden]')[0];
            $(this).children('ul').children('li').each(function (index) {
                var $li = $(this);
                $li.children('.icon.can-approve').attr('title', 'approve').on('click', function () {
                    hidden.value = index;
                    return AhValidation.TriggerBlockedPostBack(hidden, false, 'add', $li.children('input[type=text]').val());
                });
                $li.find('.approval .delete[data-id]').attr('title', 'delete this approval').on('click', function () {
                    return AhValidation.TriggerBlockedPostBack(hidden, false, 'delete', $(this).attr('data-id'));
                });
            });
        });
    };
})(jQuery);

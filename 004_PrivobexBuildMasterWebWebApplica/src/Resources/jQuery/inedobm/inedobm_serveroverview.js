// The servers list: every few seconds the statuses of the servers are asked again from the page's method and
// each server's status block ("server-<id>") shows the new one; an inactive server's block is left as it is.
function inedobm_serveroverview(options) {
    function refresh() {
        $.getJSON(options.url).done(function (servers) {
            $.each(servers, function (i, s) {
                var $block = $('#server-' + s.ID);
                if ($block.length === 0 || $block.text() === 'Inactive')
                    return;
                $block.attr('class', 'info-block ' + s.Status).text(s.StatusText);
            });
        }).always(function () { setTimeout(refresh, 5000); });
    }
    setTimeout(refresh, 5000);
}

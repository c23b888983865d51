// The server's details: every few seconds the agent status is asked again from the page's method and shown in
// its cell.
var ServerDetailsPage = {
    Init: function (options) {
        function refresh() {
            $.getJSON(options.url).done(function (r) {
                $('#' + options.containerId).html(r.content);
            }).always(function () { setTimeout(refresh, 5000); });
        }
        setTimeout(refresh, 5000);
    }
};

/* Polls the installer's status every second and shows its latest message until it is done; then offers to reload
   the extensions. */
var InstallExtensionsStatusPage = {
    Init: function (args) {
        var $root = $('.install-extensions-status');
        var $message = $root.find('.message');
        function poll() {
            $.getJSON(args.getUpdateStatusUrl).done(function (status) {
                if (!status) {
                    $message.text('No extension is being installed.');
                    return;
                }
                $message.text(status.message || '').toggleClass('error', !!(status['class'] && status['class'].error));
                if (status.success)
                    $root.find('.done').show();
                else
                    setTimeout(poll, 1000);
            }).fail(function () { setTimeout(poll, 3000); });
        }
        $root.find('.restart').on('click', function () {
            $.post(args.restartWebUrl).always(function () { window.location.reload(); });
            return false;
        });
        poll();
    }
};

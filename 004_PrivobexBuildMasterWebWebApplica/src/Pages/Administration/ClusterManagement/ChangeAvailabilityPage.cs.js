/* Switches high availability (or load balancing) on or off: the page's ChangeMode method saves the mode and restarts
   the server; Ping is then asked until the server answers again, and the opener reloads. The arguments are the
   page's tuple (high availability?, enabled, -, enterprise edition, change URL, ping URL). */
function ChangeAvailabilityPageViewModel(args) {
    var self = this;
    self.enabled = ko.observable(!!args.Item2);
    self.enterprise = !!args.Item4;
    self.restarting = ko.observable(false);
    function waitForServer() {
        $.post(args.Item6).done(function () { (window.parent || window).location.reload(); })
            .fail(function () { setTimeout(waitForServer, 2000); });
    }
    self.toggle = function () {
        self.restarting(true);
        $.post(args.Item5, { highAvailability: !!args.Item1, enabled: !self.enabled() })
            .always(function () { setTimeout(waitForServer, 2000); });
    };
}

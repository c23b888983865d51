/* Polls the service's status every three seconds: its state, its task runners (with a button to run one now and
   the subtasks running) and the output written since the last poll, which goes to the "Local Service Output" box. */
function BmServiceMonitorPage(args) {
    var $root = $('.service-monitor');
    var $output = $('.live-output');
    function poll() {
        $.getJSON(args.statusUrl).done(function (s) {
            $root.find('.service-status').text(s.ServiceStatus || 'unknown');
            $root.find('.service-error').text(s.ServiceError || '');
            var $body = $root.find('.service-executers tbody').empty();
            $.each(s.Executers || [], function (_, e) {
                var running = $.map(e.Subtasks || [], function (t) { return t.Description + ' (' + t.RunTime + ')'; }).join(', ');
                var $run = $('<a href="#">run now</a>').on('click', function () { $.post(e.RunUrl); return false; });
                $body.append($('<tr />').append(
                    $('<td />').text(e.Name || e.TaskRunnerName || ''), $('<td />').text(e.LastRunTime), $('<td />').text(e.NextRunTime),
                    $('<td />').text(running), $('<td />').append($run)));
            });
            $.each(s.AllOutput || [], function (_, m) { $output.append($('<div />').addClass(m.type).text(m.text)); });
        }).always(function () { setTimeout(poll, 3000); });
    }
    poll();
}

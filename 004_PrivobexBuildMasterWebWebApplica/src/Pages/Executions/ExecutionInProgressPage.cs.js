// The execution in progress: shows the state of the execution and those related to it, appends its log lines
// as they come (polling the page's update handler from the last line seen); once they have all ended, it goes on to the
// page they lead to unless one failed, whose log then stays in view.
var ExecutionInProgressPage = {
    Init: function (args) {
        var vm = {
            executions: ko.observableArray(),
            log: ko.observableArray(),
            serviceError: ko.observable(false),
            ended: ko.observable(false),
            redirectUrl: ko.observable(args.RedirectUrl),
            canShowDebug: !!args.CanShowDebug,
            showDebug: ko.observable(false)
        };
        var nextLogSequence = 0;
        var states = { P: 'Pending', X: 'Executing', C: 'Completed' }, statuses = { S: 'Success', W: 'Warning', E: 'Error' };

        function apply(data) {
            vm.executions($.map(data.Executions || [], function (e) {
                var done = e.RunState === 'C';
                var op = e.CurrentOperation;
                if (e.Id === args.InitialExecutionId) {
                    $.each(e.Log || [], function (_, line) { vm.log.push(line); });
                    if (e.MaxLogSequence != null)
                        nextLogSequence = e.MaxLogSequence;
                }
                return {
                    title: e.Title || ('Execution #' + e.Id),
                    state: e.Canceled ? 'Canceled' : (done ? (statuses[e.Status] || 'Completed') : (states[e.RunState] || e.RunState)),
                    cssClass: (statuses[e.Status] || states[e.RunState] || '').toLowerCase(),
                    startTime: e.StartTime,
                    elapsedTime: e.ElapsedTime,
                    percentComplete: ko.observable(e.PercentComplete),
                    operation: op ? (op.ShortDescription + (op.StatementMessage ? ': ' + op.StatementMessage : '')) : null,
                    detailsUrl: e.DetailsUrl,
                    cancelUrl: e.CancelUrl,
                    reexecuteUrl: ko.observable(e.ReexecuteUrl),
                    ended: ko.observable(done)
                };
            }));
            vm.serviceError(!!data.ServiceError);
            if (!vm.redirectUrl())
                vm.redirectUrl(data.RedirectUrl || null);
            vm.ended(!!data.ExecutionsEnded);
        }

        function poll() {
            $.getJSON(args.UpdateUrl, { executionId: args.InitialExecutionId, nextLogSequence: nextLogSequence, showDebug: vm.canShowDebug })
                .done(function (data) {
                    apply(data);
                    if (!vm.ended())
                        setTimeout(poll, 2000);
                    else if (!data.AnyExecutionsFailed && vm.redirectUrl())
                        window.location.href = vm.redirectUrl();
                })
                .fail(function () { vm.serviceError(true); setTimeout(poll, 5000); });
        }

        apply(args);
        ko.applyBindings(vm, $('.execution-in-progress')[0]);
        if (!vm.ended())
            setTimeout(poll, 2000);
    }
};

// The calendar: asks the page's GetCalendarData for the weeks from the start date and the calendar's dates (past,
// scheduled and generated deployments, release target dates), and shows each date in every day from its start to its
// end; previous/next open the page again the chosen number of months earlier or later.
var CalendarOverview2Page = {
    Init: function (args) {
        function pad(n) { return (n < 10 ? '0' : '') + n; }
        function shiftedUrl(months) {
            var p = args.StartDate.split('-');
            var d = new Date(+p[0], +p[1] - 1 + months, +p[2]);
            var query = new URLSearchParams(window.location.search);
            query.set('CalendarId', args.CalendarId);
            query.set('StartDate', d.getFullYear() + '-' + pad(d.getMonth() + 1) + '-' + pad(d.getDate()));
            return window.location.pathname + '?' + query.toString();
        }
        function day(s) { return s ? s.substring(0, 10) : null; }

        var vm = {
            loading: ko.observable(true),
            error: ko.observable(null),
            dayNames: ko.observableArray(),
            weeks: ko.observableArray(),
            previousUrl: shiftedUrl(-args.Months),
            nextUrl: shiftedUrl(args.Months),
            open: function (entry) { return entry.IsModal ? AhModal.Create(entry.Url) : true; }
        };

        $.getJSON(args.ApiUrl, { calendarId: args.CalendarId, startDate: args.StartDate, months: args.Months })
            .done(function (data) {
                var shown = function (i) { return !data.HideWeekends || (i > 0 && i < 6); };
                vm.dayNames(['Sunday', 'Monday', 'Tuesday', 'Wednesday', 'Thursday', 'Friday', 'Saturday'].filter(function (_, i) { return shown(i); }));
                vm.weeks($.map(data.Dates, function (week) {
                    return [week.Days.filter(function (_, i) { return shown(i); }).map(function (d) {
                        return {
                            day: d.Day,
                            isToday: d.IsToday,
                            inMonth: d.DayIsInMonth,
                            entries: data.CalendarDates.filter(function (e) {
                                var start = day(e.StartDate) || day(e.EndDate), end = day(e.EndDate) || start;
                                return start != null && start <= d.Date && d.Date <= end;
                            })
                        };
                    })];
                }));
                vm.loading(false);
            })
            .fail(function (xhr) { vm.error(xhr.responseText || 'The calendar could not be loaded.'); vm.loading(false); });

        ko.applyBindings(vm, document.getElementById(args.ID));
    }
};

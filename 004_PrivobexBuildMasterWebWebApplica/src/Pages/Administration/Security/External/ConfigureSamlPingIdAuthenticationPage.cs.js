// The PingID wizard: "Next" on the instructions goes to the configuration tab.
var ConfigureSamlPingIdAuthenticationPage = {
    Init: function () {
        $(function () {
            $('#btnStep1Next').on('click', function () { $('#step2_tab a').click(); return false; });
        });
    }
};

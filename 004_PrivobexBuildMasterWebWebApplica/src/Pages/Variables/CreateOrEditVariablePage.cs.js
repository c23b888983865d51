// The variable editor: binds the form to the variable and keeps the whole variable, as JSON, in the hidden
// input that the page reads when it is saved.
var CreateOrEditVariablePage = {
    Init: function (args) {
        var v = args.VariableInfo || {};
        var scopes = [
            { text: 'Global', key: null, list: null },
            { text: 'Environment', key: 'environmentId', list: args.Environments },
            { text: 'Server Role', key: 'roleId', list: args.ServerRoles },
            { text: 'Server', key: 'serverId', list: args.Servers },
            { text: 'Application Group', key: 'applicationGroupId', list: args.ApplicationGroups },
            { text: 'Application', key: 'applicationId', list: args.Applications }
        ];
        var initial = scopes.filter(function (s) { return s.key && v[s.key] != null; })[0] || scopes[0];
        var vm = {
            name: ko.observable(v.name || ''),
            value: ko.observable(v.value || ''),
            sensitive: ko.observable(!!v.sensitive),
            evaluateVariables: ko.observable(!!v.evaluateVariables),
            scopes: scopes,
            scope: ko.observable(initial),
            scopeId: ko.observable(initial.key ? v[initial.key] : null),
            isScoped: !!args.IsScoped,
            error: args.Error,
            hiddenInputName: args.HiddenInputName
        };
        vm.json = ko.computed(function () {
            var o = { name: vm.name(), value: vm.value(), sensitive: vm.sensitive(), evaluateVariables: vm.evaluateVariables() };
            scopes.forEach(function (s) {
                if (s.key)
                    o[s.key] = vm.isScoped ? v[s.key] : (vm.scope() === s ? (vm.scopeId() || null) : null);
            });
            return JSON.stringify(o);
        });
        ko.applyBindings(vm, $('.create-or-edit-variable')[0]);
    }
};

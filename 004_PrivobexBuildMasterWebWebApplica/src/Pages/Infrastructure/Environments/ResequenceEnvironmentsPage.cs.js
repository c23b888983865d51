// Resequencing environments: the tree is shown as a list in its order, each environment with its parent; the
// list can be reordered and parents changed, and the hidden field that the page reads holds the list as JSON,
// [{ id, parentId }, ...] in the new order.
var ResequenceEnvironmentsPage = {
    Init: function (args) {
        var list = [];
        (function walk(node) {
            (node.children || []).forEach(function (c) {
                list.push({ id: c.id, name: c.name, parentId: ko.observable(node.id) });
                walk(c);
            });
        })(args.root);
        var vm = {
            environments: ko.observableArray(list),
            hiddenFieldId: args.hiddenFieldId,
            parentsFor: function (env) { return list.filter(function (e) { return e !== env; }); },
            moveUp: function (env) { move(env, -1); },
            moveDown: function (env) { move(env, 1); }
        };
        function move(env, by) {
            var i = vm.environments.indexOf(env);
            if (i + by < 0 || i + by >= vm.environments().length)
                return;
            vm.environments.splice(i, 1);
            vm.environments.splice(i + by, 0, env);
        }
        vm.json = ko.computed(function () {
            return JSON.stringify(vm.environments().map(function (e) { return { id: e.id, parentId: e.parentId() == null ? null : e.parentId() }; }));
        });
        ko.applyBindings(vm, $('.resequence-environments')[0]);
    }
};

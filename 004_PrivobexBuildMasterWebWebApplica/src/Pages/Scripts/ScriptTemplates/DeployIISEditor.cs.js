/* The site bindings of the IIS deployment template: a Knockout list of bindings kept as JSON in the editor's hidden
   field (the shape the editor reads back), each edited in the binding editor template below the list. */
var DeployIISEditor = {
    Init: function (divId, hiddenId) {
        var $hidden = $('#' + hiddenId);
        var $div = $('#' + divId);
        var fields = ['BindingProtocol', 'BindingAddress', 'BindingHostName', 'BindingPort', 'BindingSslCertificateName',
            'BindingSslStoreLocation', 'BindingSslCertificateHash', 'BindingRequireServerNameIndication', 'BindingSslCertificateStore'];
        var toBinding = function (b) {
            var binding = {};
            $.each(fields, function (_, f) { binding[f] = ko.observable(b[f]); });
            binding.SslType = ko.observable(b.BindingSslCertificateHash ? 'thumbprint' : 'friendly');
            binding.BindingDisplay = ko.computed(function () {
                return (binding.BindingProtocol() || 'http') + '://' + (binding.BindingHostName() || binding.BindingAddress() || '*') + ':' + (binding.BindingPort() || 80);
            });
            return binding;
        };
        var model = {
            bindings: ko.observableArray($.map(JSON.parse($hidden.val() || '[]') || [], toBinding)),
            editing: ko.observable(null),
            removeBinding: function (b) { model.bindings.remove(b); if (model.editing() === b) model.editing(null); },
            doneEditing: function () { model.editing(null); }
        };
        model.newBinding = function () { return toBinding({ BindingProtocol: 'http', BindingPort: 80 }); };
        ko.computed(function () {
            $hidden.val(JSON.stringify($.map(model.bindings(), function (b) {
                var plain = {};
                $.each(fields, function (_, f) { plain[f] = b[f](); });
                plain.BindingPort = parseInt(plain.BindingPort, 10) || 80;
                plain.BindingRequireServerNameIndication = !!plain.BindingRequireServerNameIndication;
                if (b.SslType() === 'friendly') plain.BindingSslCertificateHash = null; else plain.BindingSslCertificateName = null;
                return plain;
            })));
        });
        $div.append('<div data-bind="with: editing"><div data-bind="template: { name: \'binding-editor-template\' }"></div><button data-bind="click: $root.doneEditing">Done</button></div>');
        ko.applyBindings(model, $div[0]);
        DeployIISEditor.model = model;
    },
    addBinding: function () {
        var m = DeployIISEditor.model, b = m.newBinding();
        m.bindings.push(b);
        m.editing(b);
        return false;
    },
    editBinding: function (data, root) {
        root.editing(data);
        return false;
    }
};

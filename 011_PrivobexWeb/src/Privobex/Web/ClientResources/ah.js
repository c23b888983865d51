/* Privobex.Web's own client script: postbacks, modal windows, AJAX calls and show/hide. Needs jQuery. */
(function ($) {
    'use strict';

    var partialSets = [];
    var modals = [];

    function form() { return document.getElementById('ah-form'); }

    window.AhValidation = {
        /* Posts the page back as the event of the element (its name is the control's key); returns false to stop the link. */
        TriggerBlockedPostBack: function (el, validate, eventName, eventArgument) {
            var f = form();
            if (!f) return false;
            if (validate && f.reportValidity && !f.reportValidity()) return false;
            f.elements.__AhEventTarget.value = el.getAttribute('name') || el.id;
            f.elements.__AhEventName.value = eventName || 'click';
            f.elements.__AhEventArgument.value = eventArgument == null ? '' : eventArgument;
            f.submit();
            return false;
        }
    };

    window.AhWeb = {
        /* Renders the page again on the server and replaces the elements with these IDs (and those registered with them). */
        PartialRender: function (target, done) {
            var ids = typeof target === 'string' ? [target] : (target && target.id ? [target.id] : (target || []));
            partialSets.forEach(function (set) {
                if (set.some(function (id) { return ids.indexOf(id) >= 0; }))
                    set.forEach(function (id) { if (ids.indexOf(id) < 0) ids.push(id); });
            });
            $.ajax({ url: window.location.href, headers: { 'X-Ah-Partial-Render': ids.join(',') }, dataType: 'html' }).done(function (html) {
                var doc = new DOMParser().parseFromString(html, 'text/html');
                ids.forEach(function (id) {
                    var fresh = doc.getElementById(id), old = document.getElementById(id);
                    if (fresh && old) $(old).replaceWith(fresh.outerHTML);
                });
                applyHideables();
                if (done) done();
            });
        },
        RegisterPartialRenderSet: function (ids) { partialSets.push(ids); },
        /* Calls an AJAX method; the promise resolves with its JSON answer. */
        Ajax: function (url, data) {
            return $.ajax({ url: url, type: 'POST', data: data || {}, dataType: 'json' });
        },
        /* Runs a server action (after confirming), then refreshes, redirects or re-renders parts of the page. */
        Action: function (url, confirmation, options) {
            if (confirmation && !window.confirm(confirmation)) return false;
            $.ajax({ url: url, type: 'POST' }).done(function () { afterClose({}, options || {}); })
                .fail(function (xhr) { window.alert(xhr.responseText || 'The action failed.'); });
            return false;
        }
    };

    function afterClose(result, options) {
        var redirect = result.redirect || options.redirectToOnClose;
        var update = result.update || options.updateOnClose;
        if (redirect) window.location.href = redirect;
        else if (result.refresh || options.refreshOnClose) window.location.reload();
        else if (update && update.length) AhWeb.PartialRender(update);
    }

    window.AhModal = {
        /* Opens the URL in a modal window (an iframe over the page); returns false to stop the link.
           modalOptions.onClose, when given, takes what the window closes with instead of the refresh, redirect or update. */
        Create: function (url, modalOptions, dialogOptions) {
            if (!url) return true;
            dialogOptions = dialogOptions || {};
            var overlay = $('<div class="ah-modal-overlay"><div class="ah-modal-window"><iframe class="ah-modal-frame"></iframe></div></div>');
            overlay.find('.ah-modal-window').css({ width: dialogOptions.width || 700, height: dialogOptions.height || 500 });
            overlay.data('ahModalOptions', modalOptions || {});
            overlay.find('iframe').attr('src', url);
            overlay.appendTo(document.body);
            modals.push(overlay);
            return false;
        },
        /* Called inside the modal's page: closes it and lets its opener refresh, redirect or update. */
        Close: function (result) {
            result = result || {};
            if (window.parent !== window && window.parent.AhModal) {
                window.parent.AhModal.CloseTop(result);
            } else if (result.redirect) {
                window.location.href = result.redirect;
            } else if (document.referrer) {
                window.location.href = document.referrer;
            }
            return false;
        },
        /* Called by a modal's page as it loads: sizes its window as the page's ModalPage attribute asks. */
        Size: function (frameWindow, size) {
            modals.forEach(function (overlay) {
                if (overlay.find('iframe')[0].contentWindow !== frameWindow) return;
                var w = overlay.find('.ah-modal-window');
                w.css({
                    width: size.width || Math.max(w.width(), size.minWidth || 0),
                    height: size.height || Math.max(w.height(), size.minHeight || 0)
                });
            });
        },
        CloseTop: function (result) {
            var overlay = modals.pop();
            var options = overlay ? overlay.data('ahModalOptions') : {};
            if (overlay) overlay.remove();
            if (options && options.onClose) options.onClose(result || {});
            else afterClose(result || {}, options || {});
        }
    };

    /* The older name of the modal window: $.inedojq_frameddialog(url, { refreshOnClose, width, height }). */
    $.inedojq_frameddialog = function (url, options) {
        options = options || {};
        return AhModal.Create(url, { refreshOnClose: options.refreshOnClose }, { width: options.width, height: options.height });
    };

    window.AhTable = {
        /* The values of the selected rows of a table, comma-separated (posted as they are, or put after a link's "Values="). */
        GetValues: function (id) {
            return $('#' + id).find('input.ah-row-select:checked').map(function () { return this.value; }).get().join(',');
        }
    };

    /* Show/hide: an element with data-ah-conditions is shown while all its conditions on other inputs hold;
       show conditions on one input are alternatives (ShowIf(a, "x"), ShowIf(a, "y") is ShowIf(a, "x", "y")). */
    function applyHideables() {
        $('[data-ah-conditions]').each(function () {
            var conditions = $(this).data('ah-conditions');
            var holds = function (c) {
                var src = document.getElementById(c.id);
                if (!src) return true;
                var match = c.checked != null ? src.checked === c.checked : c.values.indexOf(String($(src).val())) >= 0;
                return c.show ? match : !match;
            };
            var visible = conditions.every(function (c) {
                return c.show ? conditions.some(function (d) { return d.show && d.id === c.id && holds(d); }) : holds(c);
            });
            $(this).toggle(visible);
        });
    }
    $(document).on('change input', 'input, select, textarea', applyHideables);
    $(applyHideables);
})(jQuery);

/* Filter boxes: rows (or list items) of the target that don't contain the text are hidden. */
jQuery(document).on('input', 'input[data-ah-filter]', function () {
    var text = this.value.toLowerCase();
    jQuery('#' + this.getAttribute('data-ah-filter')).find('tbody tr, li').each(function () {
        jQuery(this).toggle(jQuery(this).text().toLowerCase().indexOf(text) >= 0);
    });
});

/* Suggestions for inputs that ask the server as the user types: the typed term in the query string, the form posted (the server may read other fields). */
jQuery(document).on('input', 'input[data-ah-autocomplete]', function () {
    var input = this, url = input.getAttribute('data-ah-autocomplete');
    jQuery.ajax({ url: url + (url.indexOf('?') < 0 ? '?' : '&') + jQuery.param({ term: input.value }), type: 'POST', data: jQuery(input.form).serialize(), dataType: 'json' }).done(function (values) {
        var list = document.getElementById(input.getAttribute('list'));
        if (list) list.innerHTML = values.map(function (v) { return '<option value="' + jQuery('<i>').text(v).html().replace(/"/g, '&quot;') + '"></option>'; }).join('');
    });
});

/* Filter controls bound to a query-string argument: a change reloads the page with the new value. */
jQuery(document).on('change', '[data-ah-filter-arg]', function () {
    var params = new URLSearchParams(window.location.search);
    params.set(this.getAttribute('data-ah-filter-arg'), jQuery(this).val());
    window.location.search = params.toString();
});

/* A modal's page asks its opener for the size that its ModalPage attribute names. */
jQuery(function () {
    var size = jQuery(document.body).data('ah-modal-size');
    if (size && window.parent !== window && window.parent.AhModal && window.parent.AhModal.Size)
        window.parent.AhModal.Size(window, size);
});

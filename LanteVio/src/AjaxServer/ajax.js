// LanteVio.AjaxServer browser script, served inside the page by WebServer. It mirrors the session's
// element tree from Response XML (E elements, A attributes, T texts, C clear, O open, S session,
// MA alert, MC confirm, MT refresh time) and posts events as Request XML (I id, E event, S session,
// V value), one request at a time so the server sees them in order.
(function () {
    var root = document.getElementById('root'), session = '', nodes = {}, queue = [], busy = false, timer = null;

    function esc(s) {
        return String(s == null ? '' : s).replace(/&/g, '&amp;').replace(/</g, '&lt;').replace(/>/g, '&gt;');
    }

    function send(id, evt, value) {
        queue.push([id, evt, value]);
        next();
    }

    function next() {
        if (busy || !queue.length)
            return;
        var q = queue.shift(), xhr = new XMLHttpRequest();
        busy = true;
        xhr.open('POST', location.pathname, true);
        xhr.onloadend = function () {
            busy = false;
            if (xhr.status == 200)
                apply(xhr.responseText);
            next();
        };
        xhr.send('<R><I>' + esc(q[0]) + '</I><E>' + esc(q[1]) + '</E><S>' + esc(session) + '</S><V>' + esc(q[2]) + '</V></R>');
    }

    // Calls f for each item of the list element named name (<E><E .../></E>).
    function each(r, name, f) {
        for (var l = r.firstElementChild; l; l = l.nextElementSibling)
            if (l.nodeName == name)
                for (var c = l.firstElementChild; c; c = c.nextElementSibling)
                    f(c);
    }

    function handler(node, evt, expr) {
        var f = expr ? new Function('event', 'return ' + expr) : function () { return ''; };
        return function (event) { send(node.id, evt, f.call(node, event)); };
    }

    function upload(node, evt) {
        return function () {
            var file = node.files[0], reader = new FileReader();
            if (!file)
                return;
            reader.onload = function () { send(node.id, evt, file.name + '|' + reader.result); };
            reader.readAsDataURL(file);
        };
    }

    function apply(text) {
        var r = new DOMParser().parseFromString(text.replace(/^<\?xml[^>]*\?>/, ''), 'text/xml').documentElement;
        session = r.getAttribute('S') || session;
        if (r.getAttribute('C') == 'true') {
            root.innerHTML = '';
            nodes = {};
        }
        each(r, 'E', function (e) {
            // An element sent again replaces the one shown in its place; its children follow it.
            var id = e.getAttribute('I'), node = document.createElement(e.getAttribute('N')), old = nodes[id], parent = nodes[e.getAttribute('P')] || root;
            node.id = id;
            if (old && old.parentNode == parent)
                parent.replaceChild(node, old);
            else
                parent.appendChild(node);
            nodes[id] = node;
        });
        each(r, 'A', function (a) {
            var node = nodes[a.getAttribute('I')], n = a.getAttribute('N'), v = a.getAttribute('V'), t = a.getAttribute('T');
            if (!node)
                return;
            if (t == 'e')
                node[n] = v == null ? null : handler(node, n, v);
            else if (t == 'u')
                node[n] = v == null ? null : upload(node, n);
            else if (t == 's')
                node.style[n] = v || '';
            else if (a.getAttribute('D') == 'true')
                node[n] = v == 'true' ? true : v == 'false' ? false : v;
            else if (v == null)
                node.removeAttribute(n);
            else
                node.setAttribute(n, v);
        });
        each(r, 'T', function (t) {
            var node = nodes[t.getAttribute('I')];
            if (node)
                node.textContent = t.getAttribute('T');
        });
        if (r.getAttribute('MA'))
            alert(r.getAttribute('MA'));
        if (r.getAttribute('MC'))
            send('', 'confirm', confirm(r.getAttribute('MC')));
        if (r.getAttribute('O'))
            window.open(r.getAttribute('O'));
        clearTimeout(timer);
        if (+r.getAttribute('MT') > 0)
            timer = setTimeout(function () { send('', '', ''); }, +r.getAttribute('MT'));
    }

    send('', '', '');
})();

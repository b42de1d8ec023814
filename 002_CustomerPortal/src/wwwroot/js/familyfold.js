// Families/Details: the fold buttons show and hide a generation or a couple's children; the
// fold-all button does so for all of them at once.
(function () {
    function show(body, open) {
        body.hidden = !open;
        body.classList.toggle('d-none', !open);
        document.querySelectorAll('[data-family-toggle="' + body.dataset.familyFold + '"]').forEach(function (button) {
            button.setAttribute('aria-expanded', open ? 'true' : 'false');
            var chevron = button.querySelector('.family-chevron');
            if (chevron) chevron.textContent = open ? '▾' : '▸';
        });
    }

    document.querySelectorAll('[data-family-toggle]').forEach(function (button) {
        button.addEventListener('click', function () {
            var body = document.querySelector('[data-family-fold="' + button.dataset.familyToggle + '"]');
            if (body) show(body, body.hidden);
        });
    });

    var all = document.querySelector('[data-family-fold-all]');
    if (all) {
        all.addEventListener('click', function () {
            var open = all.getAttribute('aria-expanded') !== 'true';
            document.querySelectorAll('[data-family-fold]').forEach(function (body) { show(body, open); });
            all.setAttribute('aria-expanded', open ? 'true' : 'false');
            all.textContent = open ? all.dataset.textCollapse : all.dataset.textExpand;
        });
    }
})();

// Persons/Index: a couple's "children" button shows and hides the children's rows beneath it.
document.querySelectorAll('[data-couple-toggle]').forEach(function (button) {
    button.addEventListener('click', function () {
        var open = button.getAttribute('aria-expanded') !== 'true';
        document.querySelectorAll('[data-couple-child="' + button.dataset.coupleToggle + '"]').forEach(function (row) {
            row.hidden = !open;
            row.classList.toggle('d-none', !open);
        });
        button.setAttribute('aria-expanded', open ? 'true' : 'false');
        var chevron = button.querySelector('.persons-chevron');
        if (chevron) chevron.textContent = open ? '▾' : '▸';
    });
});

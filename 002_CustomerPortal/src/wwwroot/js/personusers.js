// InvitePersons: the "tick all" box ticks or clears every box of its name that may be ticked.
document.querySelectorAll('[data-check-all]').forEach(function (all) {
    all.addEventListener('change', function () {
        all.form.querySelectorAll('input[type="checkbox"][name="' + all.dataset.checkAll + '"]').forEach(function (box) {
            if (!box.disabled) box.checked = all.checked;
        });
    });
});

// Mailing texts: a placeholder button puts its placeholder ({{Voornaam}}, or {{FirstName}} in an
// English text) at the cursor of the subject or text last worked in. The text areas post their
// HTML as they are; no rich-text editor is needed.
document.querySelectorAll('.mailing-field-menu').forEach(function (menu) {
    var form = menu.closest('form');
    var last = null;
    form.addEventListener('focusin', function (e) {
        if (e.target.matches('textarea, input[type="text"], input:not([type])')) last = e.target;
    });
    menu.classList.remove('d-none');
    menu.querySelectorAll('[data-insert-nl]').forEach(function (button) {
        if (!button.textContent.trim()) button.textContent = button.dataset.insertNl;
        button.addEventListener('click', function () {
            if (!last) return;
            var text = last.closest('[lang]').lang === 'en' ? button.dataset.insertEn : button.dataset.insertNl;
            var start = last.selectionStart ?? last.value.length;
            var end = last.selectionEnd ?? start;
            last.value = last.value.slice(0, start) + text + last.value.slice(end);
            last.focus();
            last.selectionStart = last.selectionEnd = start + text.length;
        });
    });
});

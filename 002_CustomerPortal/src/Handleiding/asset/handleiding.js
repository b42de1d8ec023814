// De knoppen van de handleiding (afdrukken, hoofdstukken) en het zoeken in de zoekindex.
document.addEventListener("DOMContentLoaded", function () {
  document.querySelectorAll("[data-hb-print]").forEach(function (b) { b.addEventListener("click", function () { window.print(); }); });
  document.querySelectorAll("[data-hb-nav]").forEach(function (b) {
    b.addEventListener("click", function () {
      var list = document.getElementById(b.getAttribute("aria-controls"));
      var open = b.getAttribute("aria-expanded") !== "true";
      b.setAttribute("aria-expanded", open); if (list) list.hidden = !open;
    });
  });
  var input = document.getElementById("hb-zoek"), results = document.getElementById("hb-resultaten");
  if (!input || !results) return;
  input.addEventListener("input", function () {
    var q = input.value.trim().toLowerCase(); results.innerHTML = "";
    var hits = q.length < 2 ? [] : (window.HANDLEIDING_ZOEKINDEX || []).filter(function (s) {
      return (s.section + " " + s.text).toLowerCase().indexOf(q) >= 0; }).slice(0, 10);
    hits.forEach(function (s) {
      var li = document.createElement("li"), a = document.createElement("a");
      a.href = s.href; a.textContent = s.chapter + " - " + s.section; li.appendChild(a); results.appendChild(li);
    });
    results.hidden = hits.length === 0;
  });
});

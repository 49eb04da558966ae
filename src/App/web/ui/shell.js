// The calculator pages' shell: licence details, the tool menu, saved notes, backups, PDF, copy,
// deactivate and quit, all through the host's messages on window.chrome.webview.
(() => {
  const webview = window.chrome.webview;
  const pages = {
    diagnostic: ["/", "Diagnostic Calculator"],
    monthly: ["/monthly-pricing.html", "Monthly Pricing"],
    builder: ["/proposal-builder.html", "Proposal Builder"],
    custom: ["/custom-calculator.html", "Custom Calculator"],
  };
  const tools = (window.AAB_TOOLS || []).filter(t => pages[t]);
  const path = location.pathname === "/index.html" ? "/" : location.pathname;
  const tool = tools.find(t => pages[t][0] === path);
  const notes = document.getElementById("notes");
  const pending = new Map();
  let nextId = 1;
  let data = {};

  const bar = document.createElement("header");
  bar.className = "shell";
  bar.innerHTML = '<nav class="tools"></nav><p class="licence"></p><div class="actions"></div><p class="message" role="status"></p>';
  document.body.prepend(bar);
  const $ = selector => bar.querySelector(selector);

  for (const t of tools) {
    const link = document.createElement("a");
    link.href = pages[t][0];
    link.textContent = pages[t][1];
    if (t === tool) link.className = "current";
    $(".tools").append(link);
  }

  function show(text, kind) {
    $(".message").textContent = text || "";
    $(".message").className = "message " + (kind || "info");
  }
  const fail = error => show(error.message, "error");

  // The host answers each request with {type:"reply", id, ok, ...}; ids are strings, as it reads them.
  function request(type, fields) {
    const id = String(nextId++);
    webview.postMessage(Object.assign({ type, id }, fields));
    return new Promise((resolve, reject) => pending.set(id, { resolve, reject }));
  }

  // A button shows once the licence lists its channel; one with no channel always shows.
  const buttons = [];
  function button(label, channel, action) {
    const b = document.createElement("button");
    b.type = "button";
    b.textContent = label;
    b.hidden = channel !== null;
    b.addEventListener("click", action);
    buttons.push([b, channel]);
    $(".actions").append(b);
  }

  function fill() {
    if (notes) notes.value = (data[tool] && data[tool].notes) || "";
  }

  function backup() {
    request("file.export", {
      filename: "Ask A Bookkeeper backup " + new Date().toISOString().slice(0, 10) + ".json",
      filterName: "Backup", ext: "json", content: JSON.stringify(data, null, 2),
    }).then(r => { if (!r.cancelled) show("Backup saved to " + r.path); }).catch(fail);
  }

  function restore() {
    request("file.import", { filterName: "Backup", ext: "json" }).then(r => {
      if (r.cancelled) return;
      let restored;
      try { restored = JSON.parse(r.content); } catch { restored = null; }
      if (!restored || typeof restored !== "object" || Array.isArray(restored)) throw new Error("That file isn't a backup.");
      return request("store.save", { data: restored }).then(() => {
        data = restored;
        fill();
        show("Restored from the backup.");
      });
    }).catch(fail);
  }

  function savePdf() {
    request("pdf.save", { filename: document.title + ".pdf" })
      .then(r => { if (!r.cancelled) show("PDF saved to " + r.path); }).catch(fail);
  }

  button("Copy", null, () => { webview.postMessage({ type: "copy", text: notes ? notes.value : "" }); show("Copied."); });
  button("Back up", "files", backup);
  button("Restore", "files", restore);
  button("Save as PDF", "pdf", savePdf);
  button("Deactivate", null, () => webview.postMessage({ type: "deactivate" }));
  button("Quit", null, () => webview.postMessage({ type: "quit" }));

  function onLicense(msg) {
    $(".licence").textContent = msg.customer + " · " + msg.code + " · " + msg.daysLeft
      + (msg.daysLeft === 1 ? " day left" : " days left") + (msg.offline ? " · checked offline" : "");
    const channels = msg.channels || [];
    for (const [b, channel] of buttons) if (channel !== null) b.hidden = !channels.includes(channel);
    if (!channels.includes("store")) return;
    request("store.load").then(r => {
      data = r.data && typeof r.data === "object" ? r.data : {};
      fill();
    }).catch(fail);
    if (notes) notes.addEventListener("change", () => {
      data[tool] = { notes: notes.value };
      request("store.save", { data }).catch(fail);
    });
  }

  webview.addEventListener("message", event => {
    const msg = event.data;
    if (msg.type === "reply" && pending.has(msg.id)) {
      const { resolve, reject } = pending.get(msg.id);
      pending.delete(msg.id);
      if (msg.ok) resolve(msg); else reject(new Error(msg.error));
    } else if (msg.type === "license") {
      onLicense(msg);
    } else if (msg.type === "deactivateResult" && !msg.ok) {
      show(msg.message, "error");
    }
  });

  webview.postMessage({ type: "calculatorReady" });
})();

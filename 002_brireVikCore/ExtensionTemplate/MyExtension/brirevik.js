// brireVik page runtime: brirevik.send(type, payload) to the Extension's code, brirevik.on(type, handler) for what
// it posts. In Rhino the page talks over the WebView's native message channel and the host calls
// brirevik.receive(type, payload). In the browser mirror (the address carries brirevik-window) it talks over the
// mirror: an event stream of {type, payload} messages and a POST, both at __brirevik/window of the Extension's root.
(() => {
  const handlers = new Map();
  const windowName = new URLSearchParams(location.search).get('brirevik-window');
  // The mirror serves an Extension under /<token>/ext/<folder>/, whatever subfolder the page is in.
  const channel = windowName === null ? null
    : location.pathname.split('/').slice(0, 4).join('/') + '/__brirevik/window?window=' + encodeURIComponent(windowName);

  function send(type, payload) {
    const json = JSON.stringify({ type, payload: payload === undefined ? null : payload });
    if (channel) {
      fetch(channel, { method: 'POST', headers: { 'Content-Type': 'application/json' }, body: json })
        .catch(error => console.error('brirevik: send failed', error));
    } else if (window.chrome && window.chrome.webview) {
      window.chrome.webview.postMessage(json);
    } else {
      window.webkit?.messageHandlers?.brirevik?.postMessage(json);
    }
  }

  function receive(type, payload) {
    for (const handler of handlers.get(type) || []) {
      try { handler(payload); } catch (error) { report(error); }
    }
  }

  function on(type, handler) {
    if (!handlers.has(type)) handlers.set(type, []);
    handlers.get(type).push(handler);
  }

  function report(error) {
    send('brirevik.error', { message: String(error && error.message || error), stack: error && error.stack || null });
  }

  window.brirevik = { send, receive, on, mirrored: channel !== null };
  window.addEventListener('error', event => report(event.error || event.message));
  window.addEventListener('unhandledrejection', event => report(event.reason));

  if (channel) {
    const source = new EventSource(channel);
    source.onmessage = event => {
      const { type, payload } = JSON.parse(event.data);
      // The window in Rhino navigated, reloaded or closed: the mirrored page follows.
      if (type === 'brirevik.navigate') location.href = payload;
      else if (type === 'brirevik.reload') location.reload();
      else if (type === 'brirevik.closed') { source.close(); document.title = '(closed) ' + document.title; }
      receive(type, payload);
    };
  }
})();

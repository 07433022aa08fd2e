// The development mirror: Rhino (DevMirrorClient) posts each panel snapshot and pulls the
// queued actions; the page (index.html?mirror=1) polls the state and posts actions at the
// same relative addresses MirrorServer answers, so one page serves both.
import { defineConfig } from 'vite';

function mirror() {
  let snapshot = null;
  let actions = [];
  // When Rhino last posted or polled: it polls every 200 ms and re-sends its snapshot every second,
  // so a longer silence means its dev mirror has stopped or Rhino has gone.
  let seen = 0;
  const connected = () => snapshot !== null && Date.now() - seen < 2000;
  const read = (req) => new Promise((resolve, reject) => {
    let body = '';
    req.setEncoding('utf8');
    req.on('data', (chunk) => (body += chunk));
    req.on('end', () => resolve(body));
    req.on('error', reject);
  });
  const send = (res, status, body) => {
    res.statusCode = status;
    res.setHeader('Content-Type', 'application/json; charset=utf-8');
    res.setHeader('Cache-Control', 'no-store');
    res.end(body);
  };
  return {
    name: 'brirevik-mirror',
    configureServer(server) {
      server.middlewares.use(async (req, res, next) => {
        const path = (req.url || '').split('?')[0];
        try {
          if (path === '/__brirevik/mirror/snapshot' && req.method === 'POST') {
            const body = await read(req);
            JSON.parse(body);
            snapshot = body;
            seen = Date.now();
            send(res, 200, '{"ok":true}');
          } else if (path === '/__brirevik/mirror/actions' && req.method === 'GET') {
            send(res, 200, JSON.stringify(actions));
            actions = [];
            seen = Date.now();
          } else if (path === '/__brirevik/mirror/state' && req.method === 'GET') {
            send(res, 200, connected() ? `{"connected":true,"snapshot":${snapshot}}` : '{"connected":false}');
          } else if (path === '/__brirevik/mirror/action' && req.method === 'POST') {
            const action = JSON.parse(await read(req));
            // As MirrorServer: only an object naming an action; "ready" is the native page's alone.
            if (!action || typeof action.action !== 'string' || action.action === 'ready') return send(res, 400, '{"error":"Invalid action"}');
            if (!connected()) return send(res, 503, '{"error":"Rhino is not connected"}');
            actions.push(action);
            send(res, 200, '{"ok":true}');
          } else next();
        } catch (e) {
          send(res, 400, JSON.stringify({ error: String(e.message || e) }));
        }
      });
    },
  };
}

// 127.0.0.1, the address DevMirrorClient posts to; 5173 is RhinoDockMirror's default port.
export default defineConfig({
  plugins: [mirror()],
  server: { host: '127.0.0.1', port: 5173 },
});

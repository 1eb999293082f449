// Stand-in for the local host, which drives Docker: it speaks the desktop's protocol on standard output and serves a small control panel on 127.0.0.1.
import { createServer } from 'node:http';

const escape = (text) => String(text).replace(/[&<>"]/g, (character) => `&#${character.charCodeAt(0)};`);

console.log('Waiting for the local host to start');
const server = createServer((request, response) => {
  if (request.url === '/update') console.log('SQUADHARBOR_APPLY_UPDATE');
  response.writeHead(200, { 'content-type': 'text/html; charset=utf-8' });
  response.end(`<h1>Control panel</h1>
<p>Desktop process id: ${escape(process.env.SQUADHARBOR_DESKTOP_PID)}</p>
<p>Docker Desktop: ${escape(process.env.SQUADHARBOR_DOCKER_DESKTOP ?? 'none found')}</p>
<p>Path asked for: ${escape(request.url)}</p>
<p><a href="/projects">Projects</a> | <a href="https://example.com/">Documentation</a> | <a href="https://example.com/help" target="_blank">Help in a new window</a> | <a href="/update">Apply update</a></p>
<iframe src="https://example.com/embed"></iframe>`);
});
server.on('error', (error) => {
  console.error(error.message);
  process.exit(1);
});
server.listen(0, '127.0.0.1', () => console.log(`SQUADHARBOR_READY http://127.0.0.1:${server.address().port}/`));
process.stdin.on('end', () => process.exit(0)).resume();

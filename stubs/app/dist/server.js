// Stand-in for the License Tracker server (app\dist\server.js), for running the launcher off Windows:
// a small page on 127.0.0.1:PORT that says whether it is locked, and the API the launcher calls.
const http = require('http');

let locked = false;
console.log('data folder: ' + process.env.LICENSE_TRACKER_DATA_DIR);
const server = http.createServer((request, response) => {
  console.log(request.method + ' ' + request.url);
  const answer = (type, body, then) => {
    response.writeHead(200, { 'Content-Type': type });
    response.end(body, then);
  };
  const route = request.method + ' ' + request.url;
  if (route === 'GET /') {
    answer('text/html', '<!doctype html><title>License Tracker</title><p>' + (locked ? 'Locked' : 'Unlocked') + '</p>');
  } else if (route === 'GET /api/health') {
    answer('application/json', '{"ok":true}');
  } else if (route === 'POST /api/lock') {
    locked = true;
    answer('application/json', '{"locked":true}');
  } else if (route === 'POST /api/shutdown') {
    answer('application/json', '{"stopping":true}', () => process.exit(0));
  } else {
    response.writeHead(404);
    response.end();
  }
});
server.listen(Number(process.env.PORT), '127.0.0.1', () => console.log('listening on port ' + process.env.PORT));

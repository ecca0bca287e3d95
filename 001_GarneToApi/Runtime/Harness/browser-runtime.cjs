'use strict';
// Reports, as one JSON line, whether the Playwright module named first can launch the Chromium
// kept in the browsers folder named second: { available, version, executablePath }.
// HarnessBrowserRuntime runs it to verify its cache.
const fs = require('fs');
const path = require('path');
const [modulePath, browsersPath] = process.argv.slice(2);
process.env.PLAYWRIGHT_BROWSERS_PATH = browsersPath;
try {
  const { version } = JSON.parse(fs.readFileSync(path.join(modulePath, 'package.json'), 'utf8'));
  const executablePath = require(modulePath).chromium.executablePath();
  process.stdout.write(JSON.stringify({ available: fs.existsSync(executablePath), version, executablePath }));
} catch (error) {
  process.stdout.write(JSON.stringify({ available: false, reason: String((error && error.message) || error) }));
  process.exitCode = 1;
}

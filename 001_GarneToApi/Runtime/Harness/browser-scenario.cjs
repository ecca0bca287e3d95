'use strict';
// Drives a started app through a browser scenario plan (BrowserScenarioRunner writes the JSON
// file named by the only argument) and prints the report BrowserScenarioProtocol reads:
// { verdict, reason, steps: [{ id, action, verdict, observed, durationMs }] }. The run stops at
// the first step that does not hold. Exit code: 0 holds, 1 refuted, 2 couldNotRun.
const fs = require('fs');
const path = require('path');

async function main() {
  const input = JSON.parse(fs.readFileSync(process.argv[2], 'utf8'));
  const steps = [];
  const consoleErrors = [];
  let reason = null;
  const { chromium } = require(input.module);
  const browser = await chromium.launch({ executablePath: input.executablePath, headless: true });
  try {
    const page = await browser.newPage();
    page.setDefaultTimeout(Math.max(100, Math.min(input.timeoutMs, 30000)));
    page.on('console', (message) => { if (message.type() === 'error' && consoleErrors.length < 32) consoleErrors.push(message.text()); });
    page.on('pageerror', (error) => { if (consoleErrors.length < 32) consoleErrors.push(String(error.message || error)); });
    for (const step of input.steps) {
      const started = Date.now();
      let verdict = 'holds';
      let observed = null;
      try {
        switch (step.action) {
          case 'open': {
            const response = await page.goto(new URL(step.path, input.baseUrl).href);
            observed = response ? response.status() : null;
            break;
          }
          case 'click':
            await page.locator(step.selector).first().click();
            break;
          case 'type':
            await page.locator(step.selector).first().fill(step.text);
            break;
          case 'readText': {
            observed = (await page.locator(step.selector).first().innerText()).trim();
            const matches = step.comparison === 'equals' ? observed === step.expected : observed.includes(step.expected);
            verdict = matches ? 'holds' : 'refuted';
            break;
          }
          case 'screenshot':
            observed = step.id + '.png';
            await page.screenshot({ path: path.join(input.folder, observed) });
            break;
          case 'consoleErrors':
            observed = consoleErrors.slice();
            verdict = observed.length === 0 ? 'holds' : 'refuted';
            break;
          default:
            throw new Error('unsupported action ' + step.action);
        }
      } catch (error) {
        verdict = 'couldNotRun';
        observed = String((error && error.message) || error).slice(0, 2000);
        reason = 'browserStepFailed';
      }
      steps.push({ id: step.id, action: step.action, verdict, observed, durationMs: Date.now() - started });
      if (verdict !== 'holds') break;
    }
  } finally {
    await browser.close();
  }
  const verdict = steps.length === input.steps.length && steps.every((step) => step.verdict === 'holds') ? 'holds'
    : steps.some((step) => step.verdict === 'refuted') ? 'refuted' : 'couldNotRun';
  process.stdout.write(JSON.stringify({ verdict, reason: verdict === 'couldNotRun' ? reason : null, steps }));
  process.exitCode = verdict === 'holds' ? 0 : verdict === 'refuted' ? 1 : 2;
}

main().catch((error) => {
  process.stdout.write(JSON.stringify({ verdict: 'couldNotRun', reason: String((error && error.message) || error).slice(0, 2000), steps: [] }));
  process.exitCode = 2;
});

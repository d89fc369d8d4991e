// Stand-in for the workbench, which is not in this project: logs how it was started to $LANSAVEX_DATA_DIR/launch.log.
import fs from 'node:fs';
const e = process.env;
const line = `cwd=${process.cwd()} LANSAVEX_DATA_DIR=${e.LANSAVEX_DATA_DIR} LANSAVEX_INSTALL_ROOT=${e.LANSAVEX_INSTALL_ROOT} LANSAVEX_APP_ROOT=${e.LANSAVEX_APP_ROOT} NODE_OPTIONS:${'NODE_OPTIONS' in e} NODE_PATH:${'NODE_PATH' in e}`;
fs.appendFileSync(`${e.LANSAVEX_DATA_DIR}/launch.log`, line + '\n');

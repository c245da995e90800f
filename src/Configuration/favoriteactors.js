const pluginId = 'ff8dea50-e8ab-4644-9e2f-74e96d365089';
const monitors = { all: 'All seasons', firstSeason: 'First season', lastSeason: 'Last season', future: 'Future episodes', pilot: 'Pilot', none: 'None' };

const esc = (text) => String(text ?? '').replace(/[&<>"']/g, (c) => '&#' + c.charCodeAt(0) + ';');

function api(path, type = 'GET', body, params) {
    return ApiClient.fetch({
        url: ApiClient.getUrl(path, params),
        type,
        dataType: 'json',
        data: body === undefined ? undefined : JSON.stringify(body),
        contentType: 'application/json'
    });
}

export default function (view) {
    const $ = (selector) => view.querySelector(selector);
    let config = {};
    let results = null;

    // A failed call rejects with the server's response; its text is the reason, the licence's 403 included.
    async function fail(error) {
        Dashboard.hideLoadingMsg();
        $('.faError').textContent = typeof error?.text === 'function'
            ? (await error.text()) || 'HTTP ' + error.status
            : error?.message || String(error);
    }

    function setOptions(select, options, value) {
        select.innerHTML = options.map((o) => `<option value="${esc(o.Value)}">${esc(o.Name)}</option>`).join('');
        if (value !== '' && value !== 0 && !options.some((o) => o.Value === String(value))) {
            select.insertAdjacentHTML('afterbegin', `<option value="${esc(value)}">${esc(value)}</option>`);
        }
        select.value = String(value);
    }

    function showConfig() {
        view.querySelectorAll('[data-key]').forEach((el) => {
            const value = el.dataset.key === 'ListToken' ? '' : config[el.dataset.key];
            if (el.type === 'checkbox') {
                el.checked = !!value;
            } else if (el.dataset.options) {
                setOptions(el, [...el.options].map((o) => ({ Value: o.value, Name: o.text })), value ?? '');
            } else {
                el.value = Array.isArray(value) ? value.join(', ') : value ?? '';
            }
        });
    }

    function readConfig() {
        view.querySelectorAll('[data-key]').forEach((el) => {
            const old = config[el.dataset.key];
            config[el.dataset.key] = el.type === 'checkbox' ? el.checked
                : Array.isArray(old) ? el.value.split(',').map((s) => parseInt(s, 10)).filter((n) => !isNaN(n))
                    : typeof old === 'number' ? parseInt(el.value, 10) || 0
                        : el.value;
        });
        config.SyncUserIds = [...view.querySelectorAll('.faUsers input:checked')].map((el) => el.value);
    }

    async function detect() {
        readConfig();
        const options = await api('FavoriteActors/Options', 'GET', undefined, {
            RadarrUrl: config.RadarrUrl, RadarrApiKey: config.RadarrApiKey,
            SonarrUrl: config.SonarrUrl, SonarrApiKey: config.SonarrApiKey, TmdbApiKey: config.TmdbApiKey
        });
        view.querySelectorAll('[data-options]').forEach((el) => {
            const [app, list] = el.dataset.options.split('.');
            setOptions(el, options[app][list], el.value);
        });
        for (const app of ['Radarr', 'Sonarr']) {
            const o = options[app];
            $(`.fa${app}Info`).textContent = o.Error ? '- ' + o.Error : `- version ${o.Version}, list sync level ${o.ListSyncLevel}`;
        }
        $('.faTmdbInfo').textContent = options.TmdbError ? '- ' + options.TmdbError : '- key works';
    }

    async function load() {
        Dashboard.showLoadingMsg();
        const [loaded, users] = await Promise.all([ApiClient.getPluginConfiguration(pluginId), ApiClient.getUsers()]);
        config = loaded;
        $('.faUsers').innerHTML = users.map((u) => `<label class="checkboxContainer"><input is="emby-checkbox" type="checkbox" value="${esc(u.Id)}"${
            config.SyncUserIds.some((id) => id.replace(/-/g, '') === u.Id.replace(/-/g, '')) ? ' checked' : ''} /><span>${esc(u.Name)}</span></label>`).join('');
        showConfig();
        Dashboard.hideLoadingMsg();
        await detect();
    }

    function showStatus(status) {
        const yes = (flag) => (flag ? 'yes' : 'no');
        $('.faStatus').innerHTML = `
            <p>Running: ${yes(status.Running)}. Last sync: ${esc(status.LastSync ? new Date(status.LastSync).toLocaleString() : 'never')}.</p>
            ${Object.entries({ LastError: 'Last error', RadarrError: 'Radarr', SonarrError: 'Sonarr' }).filter(([k]) => status[k]).map(([k, label]) => `<p>${label}: ${esc(status[k])}</p>`).join('')}
            <table><thead><tr><th>Actor</th><th>Users</th><th>Radarr list</th><th>Sonarr list</th><th>Followed</th><th></th></tr></thead><tbody>
            ${status.Actors.map((a) => `<tr><td>${esc(a.Name)}</td><td>${esc(a.Users.join(', '))}</td><td>${esc(a.RadarrList ?? '-')}</td><td>${esc(a.SonarrList ?? '-')}</td>
                <td>${yes(a.Followed)}</td><td><button is="emby-button" type="button" class="faShowSeries" data-tmdb="${esc(a.TmdbId)}">Series</button></td></tr>`).join('')}
            </tbody></table>
            ${status.WithoutTmdb.length ? `<p>Favourites without a TMDb id: ${esc(status.WithoutTmdb.join(', '))}</p>` : ''}
            <h4>Log</h4>
            <ul>${status.Log.map((e) => `<li>${esc(new Date(e.At).toLocaleString())} [${esc(e.Kind)}] ${esc(e.Text)}</li>`).join('')}</ul>`;
    }

    async function status(path, type) {
        Dashboard.showLoadingMsg();
        showStatus(await api(path, type, type === 'POST' ? {} : undefined));
        Dashboard.hideLoadingMsg();
    }

    async function series(tmdbId) {
        const found = await api('FavoriteActors/Series/' + tmdbId);
        $('.faSeries').innerHTML = `<h4>Series of ${esc(tmdbId)}</h4>
            <ul>${found.Series.map((s) => `<li>${esc(s.Title)} (TVDB ${esc(s.TvdbId)})</li>`).join('') || '<li>none</li>'}</ul>
            ${found.WithoutTvdb.length ? `<p>Without a TVDB id: ${esc(found.WithoutTvdb.join(', '))}</p>` : ''}`;
    }

    function showResults() {
        const folders = [results.DefaultRootFolder, ...results.RootFolders.filter((f) => f !== results.DefaultRootFolder)].filter((f) => f);
        const series = results.Kind === 'series';
        $('.faResults').innerHTML = (results.Error ? `<p>${esc(results.Error)}</p>` : '') + results.Items.map((r, i) => `
            <div class="faResult" style="display: flex; gap: 1em; margin: 1em 0;">
                ${r.Poster ? `<img src="${esc(r.Poster)}" alt="" style="width: 6em;" />` : ''}
                <div>
                    <b>${esc(r.Title)}</b> ${r.Year ? '(' + r.Year + ')' : ''} ${r.EmbyId ? '- in the library' : ''}
                    <p>${esc(r.Overview ?? '')}</p>
                    ${r.InArr ? `<p>In ${series ? 'Sonarr' : 'Radarr'}: ${esc(r.ArrPath ?? '')}</p>` : `
                    <select is="emby-select" class="faFolder">${folders.map((f) => `<option>${esc(f)}</option>`).join('')}</select>
                    ${series ? `<select is="emby-select" class="faMonitor">${Object.entries(monitors).map(([v, n]) => `<option value="${v}">${n}</option>`).join('')}</select>` : ''}
                    <button is="emby-button" type="button" class="raised faAdd" data-index="${i}">Add</button>`}
                </div>
            </div>`).join('') || (results.Error ? '' : '<p>Nothing found.</p>');
        $('.faResults').querySelectorAll('.faMonitor').forEach((el) => { el.value = 'firstSeason'; });
    }

    async function add(button) {
        const box = button.closest('.faResult');
        const item = results.Items[button.dataset.index];
        Dashboard.showLoadingMsg();
        const added = await api('FavoriteActors/Add', 'POST', {
            Kind: results.Kind, Id: item.Id, RootFolder: box.querySelector('.faFolder').value, Monitor: box.querySelector('.faMonitor')?.value
        });
        results.Items[button.dataset.index] = { ...item, ...added, InArr: true };
        showResults();
        Dashboard.hideLoadingMsg();
    }

    // Every action clears the last error and shows its own, if it fails.
    const run = (action) => (event) => {
        event?.preventDefault();
        $('.faError').textContent = '';
        action(event).catch(fail);
    };

    $('.faSettings').addEventListener('submit', run(async () => {
        readConfig();
        Dashboard.showLoadingMsg();
        Dashboard.processPluginConfigurationUpdateResult(await ApiClient.updatePluginConfiguration(pluginId, config));
        config = await ApiClient.getPluginConfiguration(pluginId);
        showConfig();
    }));
    $('.faDetect').addEventListener('click', run(detect));
    $('.faRefresh').addEventListener('click', run(() => status('FavoriteActors/Status', 'GET')));
    $('.faSync').addEventListener('click', run(() => status('FavoriteActors/Sync', 'POST')));
    $('.faAdopt').addEventListener('click', run(() => status('FavoriteActors/Adopt', 'POST')));
    $('.faStatus').addEventListener('click', run(async (e) => {
        const button = e.target.closest('.faShowSeries');
        if (button) {
            await series(button.dataset.tmdb);
        }
    }));
    $('.faSearch').addEventListener('submit', run(async () => {
        Dashboard.showLoadingMsg();
        results = await api('FavoriteActors/Search', 'GET', undefined, { Term: $('.faTerm').value, Kind: $('.faKind').value });
        $('.faKind').value = results.Kind;
        showResults();
        Dashboard.hideLoadingMsg();
    }));
    $('.faResults').addEventListener('click', run(async (e) => {
        const button = e.target.closest('.faAdd');
        if (button) {
            await add(button);
        }
    }));
    view.addEventListener('viewshow', run(() => Promise.all([load(), status('FavoriteActors/Status', 'GET')])));
}

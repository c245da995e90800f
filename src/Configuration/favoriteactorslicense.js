export default function (view) {
    view.addEventListener('viewshow', async () => {
        try {
            const license = await ApiClient.fetch({ url: ApiClient.getUrl('FavoriteActors/License'), type: 'GET', dataType: 'json' });
            view.querySelector('.faMode').textContent = license.Mode;
            view.querySelector('.faReason').textContent = license.Reason;
        } catch (error) {
            view.querySelector('.faError').textContent = typeof error?.text === 'function' ? await error.text() || 'HTTP ' + error.status : String(error);
        }
    });
}

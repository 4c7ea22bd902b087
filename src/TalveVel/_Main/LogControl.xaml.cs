/*
 * Browses server-side logs in two steps. First it fetches the days that have logs and lists them
 * newest first. Then, for the chosen day, it fetches that day's entries. Both requests send
 * App.auth and decode the reply by decrypting and decompressing it before JSON parsing. Any
 * failure, including an exception while decoding, falls through to an error box. Selecting a day
 * reloads its entries at once. The search box re-filters the entries already loaded, after a short
 * pause in typing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using norveRio;

namespace TalveVel._Main
{
    public partial class LogControl : UserControl
    {
        public LogControl()
        {
            InitializeComponent();
            new norveRio.wListViewColumnResizer(this.logListView, double.NaN, null);
        }

        public async void refreshDateButton_Click(object sender, RoutedEventArgs e)
        {
            this.dateListBox.ItemsSource = null;
            this.refreshDateButton.IsEnabled = false;
            // The local UTC offset is sent in whole minutes, for example 540 at UTC+9, so the
            // server can group entries into local days.
            var ret = await wHttpClient.request("http", App.domainSet, "/Manager/LogGetDateList", null, new wHttpClientContext { requestContent = string.Format("auth={0}&timezone={1}", App.auth, (int)DateTimeOffset.Now.Offset.TotalMinutes), requestTimeout = 10000 });
            this.refreshDateButton.IsEnabled = true;

            try
            {
                if (ret.responseStatusCode == HttpStatusCode.OK && norveRio.wJson.deserializeJsonFromBytes(out List<long> dates, App.encDecHttp.decompressAndDecrypt(ret.responseContentBytes, App.encDecPasswordHttp), 0, -1))
                {
                    // Sorts descending, so the most recent day is listed first.
                    dates.Sort((x, y) => x < y ? 1 : x > y ? -1 : 0);
                    this.dateListBox.SelectedItem = null;
                    this.dateListBox.ItemsSource = dates.Select(i => new DateTime(i, DateTimeKind.Utc)).Select(i => string.Format("{0:D4}-{1:D2}-{2:D2}", i.Year, i.Month, i.Day)).ToList();
                    return;
                }
            }
            catch { }

            // The error box appears only when sender or e is non-null, so a call made with two
            // nulls fails silently.
            if (sender != null || e != null) norveRio.wMessageBox.show(this, string.Format("로그 목록을 가져오는 데 실패하였습니다. ({0})", ret.responseStatusCode), "로그 목록 가져오기 실패", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        int searchTextBoxIndex;
        private async void refreshContentButton_Click(object sender, RoutedEventArgs e)
        {
            this.logListView.ItemsSource = null;

            if (!(this.dateListBox.SelectedItem is string date))
            {
                if (sender != null || e != null) norveRio.wMessageBox.show(this, "선택된 날짜가 없습니다.", "날짜 선택 확인", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            var dateSplit = date.Split('-');
            // The list shows local days, so the start of the day is local midnight turned into UTC
            // ticks. At UTC+9 it becomes 15:00 UTC on the previous day.
            var utcDate = new DateTime(int.Parse(dateSplit[0]), int.Parse(dateSplit[1]), int.Parse(dateSplit[2]), 0, 0, 0, DateTimeKind.Local).ToUniversalTime();

            this.refreshContentButton.IsEnabled = false;
            var ret = await wHttpClient.request("http", App.domainSet, "/Manager/LogGetList", null, new wHttpClientContext { requestContent = string.Format("auth={0}&utcDate={1}", App.auth, utcDate.Ticks), requestTimeout = 10000 });
            this.refreshContentButton.IsEnabled = true;

            try
            {
                if (ret.responseStatusCode == HttpStatusCode.OK && norveRio.wJson.deserializeJsonFromBytes(out List<ObvaZa.Log> logs, App.encDecHttp.decompressAndDecrypt(ret.responseContentBytes, App.encDecPasswordHttp), 0, -1))
                {
                    logs.Sort((x, y) => x.date < y.date ? 1 : x.date > y.date ? -1 : 0);
                    // Stores the fetched list so that the search handler can filter it again
                    // without another request.
                    ObvaZa.Log.setList(logs);
                    this.logListView.ItemsSource = ObvaZa.Log.getListAsObservable(this.searchTextBox.Text);
                    return;
                }
            }
            catch { }

            norveRio.wMessageBox.show(this, string.Format("로그 내용을 가져오는 데 실패하였습니다. ({0})", ret.responseStatusCode), "로그 내용 가져오기 실패", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private async void searchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Each keystroke takes a new number. After 300 ms only the call whose number is still
            // the latest applies the filter. Typing three characters quickly gives 1, 2 and 3, and
            // only call 3 filters.
            var index = ++this.searchTextBoxIndex;
            await Task.Delay(300);
            if (index == this.searchTextBoxIndex)
                this.logListView.ItemsSource = ObvaZa.Log.getListAsObservable(this.searchTextBox.Text);
        }

        private void dateList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Passing nulls suppresses the no-selection message when the selection is cleared. A
            // failed fetch still shows its error.
            this.refreshContentButton_Click(null, null);
        }
    }
}

/*
 * A WPF dialog that lets the user type a services address, loads sellers and their stores from
 * that address in the background, and hands back the chosen address and store id. Typing restarts
 * a one-shot 500 ms timer. The timer's callback runs LoadStores on a pool thread. LoadStores
 * cancels the previous load's token, records a new task in _tasks and starts it. The task reads
 * the text box and updates the status bar, tree and progress bar only through Dispatcher.Invoke.
 * Closing disposes the timer, cancels the latest token and pumps dispatcher frames until every
 * recorded task has finished, so those Invoke calls can still complete. Submit, or a double-click,
 * checks the selection and returns true through DialogResult.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml;
using Melreza.WebStore.Services.Contract.Data.Administration;

namespace Melreza.WebStore.Client.Nuget.Powershell
{
    /// <summary>
    /// Interaction logic for StoreSelector.xaml
    /// </summary>
    public partial class StoreSelector : System.Windows.Window
    {
        #region Fields

        /// <summary>
        /// Token source of the latest load. Each new load cancels the previous one before replacing
        /// this field, and closing cancels whichever is stored here.
        /// </summary>
        private CancellationTokenSource _getSellersCancellationTokenSource;

        /// <summary>
        /// One-shot timer whose callback runs LoadStores on a thread-pool thread. It is created
        /// stopped and only armed through Change by text edits or Refresh.
        /// </summary>
        private Timer _timer;

        /// <summary>
        /// Every load task started, kept so that closing can wait for them. LoadStores adds to it
        /// from timer threads and closing copies it from the UI thread, so both lock the list
        /// itself.
        /// </summary>
        private List<Task> _tasks = new List<Task>();

        #endregion

        #region ctors

        /// <summary>
        /// Initializes a new instance of StoreSelector.
        /// </summary>
        /// <param name="defaultServicesPath">The default services path.</param>
        /// <param name="defaultStoreId">The default store id.</param>
        public StoreSelector(Uri defaultServicesPath, Guid defaultStoreId)
        {
            // These defaults are what a caller reads if the dialog is cancelled; ValidateEntry
            // overwrites both only on a valid submit.
            this.ServicesPath = defaultServicesPath;
            this.StoreId = defaultStoreId;


            // The timer must exist before the text box is filled below, because TextChanged calls
            // _timer.Change. Its callback ignores the state argument.
            _timer = new Timer((it) => LoadStores(), null, Timeout.Infinite, Timeout.Infinite);

            this.InitializeComponent();

            // Filling the box raises TextChanged, which arms the timer, so the first load starts
            // about half a second after construction.
            this.tbxServicesPath.Text = defaultServicesPath.ToString();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the services path.
        /// </summary>
        public Uri ServicesPath
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the store id.
        /// </summary>
        public Guid StoreId
        {
            get;
            private set;
        }

        #endregion

        #region Event handlers

        /// <summary>
        /// Handles PreviewKeyDown event of tbxServicesPath control.
        /// </summary>        
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.KeyEventArgs"/> instance containing the event data.</param>
        private void tbxServicesPath_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Marking Return as handled in the preview phase keeps the key from reaching the text
            // box's normal KeyDown handling. Loads come only from the debounce timer or Refresh.
            if (e.Key == Key.Return)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Handles TextChanged event of tbxServicesPath control.
        /// </summary>        
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Controls.TextChangedEventArgs"/> instance containing the event data.</param>
        private void tbxServicesPath_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Debounce: each edit pushes the due time back to 500 ms with no repeat. Typing three
            // characters in quick succession therefore yields one load, 500 ms after the last one.
            _timer.Change(500, Timeout.Infinite);
        }

        /// <summary>
        /// Handles Click event of btnSubmit control.
        /// </summary>        
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void btnSubmit_Click(object sender, RoutedEventArgs e)
        {
            this.ValidateEntry();
        }

        /// <summary>
        /// Handles Click event of btnCancel control.
        /// </summary>        
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // False tells the ShowDialog caller to ignore ServicesPath and StoreId, which keep
            // their constructor values.
            this.DialogResult = false;
            this.Close();
        }

        /// <summary>
        /// Handles Click event of btnRefresh control.
        /// </summary>        
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            // A due time of 0 runs LoadStores at once on a pool thread and replaces any pending
            // debounce countdown.
            _timer.Change(0, Timeout.Infinite);
        }

        /// <summary>
        /// Handles MouseDoubleClick event of RadioButton control.
        /// </summary>        
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.MouseButtonEventArgs"/> instance containing the event data.</param>
        private void RadioButton_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click submits exactly like the Submit button, so it still requires a Store
            // to be selected.
            this.ValidateEntry();
        }
        private void window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // No load starts once the window closes.
            _timer.Dispose();
            // A load that the timer has already started may still add its task, so the list is
            // copied under its lock.
            Task[] tasks;
            lock (_tasks)
            {
                tasks = _tasks.ToArray();
            }
            // The busy state is shown only if some copied task is running. Queued or finished
            // tasks alone close without it.
            if (tasks.Where(o => !o.IsCompleted && o.Status == TaskStatus.Running).Any())
            {
                // cancelling network connection may take some time
                //--> disable the form
                IsEnabled = false;
                progressBar.Visibility = Visibility.Visible;
                StatusBarItem.Content = "Closing ...";
            }
            // Only the latest source is cancelled here, because each earlier one was cancelled
            // when LoadStores replaced it.
            if (_getSellersCancellationTokenSource != null)
            {
                _getSellersCancellationTokenSource.Cancel();
            }
            // wait for all tasks to complete
            // use an unpancy loop pushing frames to prevent uncooperative thread blocking
            // (a task still waiting to run is waited for too; WaitAny, unlike Wait, does not throw
            // for one canceled before it ran)
            foreach (var task in tasks)
            {
                // The load task calls Dispatcher.Invoke, which blocks until the UI thread runs the
                // delegate. Each 50 ms wait is therefore followed by PushFrame, which lets those
                // delegates execute rather than leaving both threads waiting on each other.
                while (!task.IsCompleted)
                {
                    Task.WaitAny(new[] { task }, 50);
                    PushFrame();
                }
                // Dispose is only valid on a completed task, which the loop above guarantees.
                task.Dispose();
            }
        }

        // push frame without waiting
        // ref. http://msdn.microsoft.com/en-us/magazine/cc163714.aspx
        public void PushFrame()
        {
            // Ends the nested frame. Because it is queued at Background priority, it runs only
            // after higher-priority work already queued, such as Invoke calls, input and
            // rendering. PushFrame therefore drains that work once and returns.
            var delayedcallback = new DispatcherOperationCallback((state) =>
            {
                ((DispatcherFrame)state).Continue = false;
                return null;
            });
            var frame = new DispatcherFrame();
            var exitFrameOperation = this.Dispatcher.BeginInvoke(DispatcherPriority.Background, delayedcallback, frame);
            System.Windows.Threading.Dispatcher.PushFrame(frame);
            // The operation has already run inside the frame, so this wait returns without
            // blocking.
            exitFrameOperation.Wait();
        }

        #endregion

        /// <summary>
        /// Compares major and minor of the assembly holding ApplicationTierInformation with the
        /// service's reported runtime version. For example, 2.3.1 against 2.3.9 passes silently,
        /// while 2.3.1 against 2.4.0 asks the user. It returns false only when the user picks
        /// Cancel. A timeout from GetInformation is retried by the caller's loop. An unparsable
        /// version string makes Version.Parse throw, and the caller then reports an incorrect
        /// services path.
        /// </summary>
        private bool CheckServicesVersion(WebStoreContext context)
        {
            bool result = true;
            var info = context.HeartBeatClient.GetInformation();
            Version ownVersion = typeof(ApplicationTierInformation).Assembly.GetName().Version;
            Version serviceVersion = Version.Parse(info.MelrezaRuntimeVersion);
            if (ownVersion.Major != serviceVersion.Major || ownVersion.Minor != serviceVersion.Minor)
            {
                // Cancel is the default button, so pressing Enter or Escape in the box declines
                // and yields an empty store list.
                result = MessageBox.Show(
                    string.Format("The melreza runtime version '{0}' may not be compatible with the melreza client version '{1}'. Unexpected errors may occur if you continue. Proceed anyway ?", serviceVersion, ownVersion),
                    "Versions mismatch",
                    MessageBoxButton.OKCancel,
                    MessageBoxImage.Warning,
                    MessageBoxResult.Cancel) != MessageBoxResult.Cancel;
            }
            return result;
        }
        #region Private methods

        /// <summary>
        /// Loads the stores.
        /// </summary>
        private void LoadStores()
        {
            // Skips loads requested before InitializeComponent has completed.
            if (!IsInitialized)
            {
                return;
            }

            try
            {
                if (_getSellersCancellationTokenSource != null)
                {
                    _getSellersCancellationTokenSource.Cancel();
                }
                var cancellationTokenSource = new CancellationTokenSource();


                // The task is built with the token. If it is cancelled before the body starts, the
                // body never runs and the task ends Canceled. Closing tolerates this because it
                // waits with WaitAny.
                var task = new Task(() =>
                    {
                        try
                        {
                            Uri servicesPath = null;
                            // An unusable address has already been reported on the UI thread by
                            // TryGetServicesPath. The finally block still hides the progress bar.
                            if (!TryGetServicesPath(out servicesPath))
                            {
                                return;
                            }

                            this.Dispatcher.Invoke(new Action(() =>
                            {
                                StatusBarItem.Content = "Loading ...";
                                StatusBarItem.ToolTip = string.Format("Loading stores from {0}", servicesPath.ToString());
                                this.progressBar.Visibility = Visibility.Visible;
                                this.wbServiceError.Visibility = Visibility.Hidden;
                            }));

                            Seller[] sellers = null;
                            try
                            {
                                IDependencyResolver resolver = DependencyResolver.Instance.CreateChildResolver();
                                // The child resolver gets this load's binding factory (given a
                                // one-second TimeSpan) and settings built from servicesPath, and
                                // the context is resolved from it.
                                resolver.RegisterFactory<IBindingFactory>(c => new ServiceBindingFactory(TimeSpan.FromSeconds(1)));
                                resolver.RegisterFactory<WebStoreContextSettings>(c => new WebStoreContextSettings(servicesPath));

                                using (var context = new WebStoreContext(resolver.Resolve<WebStoreContextSettings>(), resolver.Resolve<IServiceClientFactory>()))
                                {
                                    var success = false;
                                    var count = 0;
                                    // count++ < 120 admits counts 0 through 119, so there are at
                                    // most 120 attempts. Only TimeoutException is retried; any
                                    // other exception leaves for the catch blocks below.
                                    // Cancellation is checked after every attempt, including a
                                    // successful one, so a superseded load never touches the UI.
                                    while (!success && count++ < 120)
                                    {
                                        try
                                        {
                                            if (this.CheckServicesVersion(context))
                                            {
                                                sellers = context.AdministrationClient.GetSellers();
                                            }
                                            else
                                            {
                                                // A declined version prompt yields an empty list,
                                                // which DisplayStores reports as "No store found".
                                                sellers = Enumerable.Empty<Seller>().ToArray();
                                            }
                                            success = true;
                                        }
                                        catch (TimeoutException)
                                        {
                                        }

                                        // The OperationCanceledException is caught below, so the
                                        // task itself still ends RanToCompletion.
                                        cancellationTokenSource.Token.ThrowIfCancellationRequested();
                                    }

                                    if (success)
                                    {
                                        this.Dispatcher.Invoke(new Action(() =>
                                        {
                                            DisplayStores(sellers);
                                        }));    
                                    }
                                    else
                                    {
                                        // Reached only after all 120 attempts timed out.
                                        this.Dispatcher.Invoke(new Action(() =>
                                        {
                                            this.tvStores.DataContext = Enumerable.Empty<Seller>().ToArray();
                                            StatusBarItem.Content = "Service unreachable";
                                        }));                 
                                    }
                                }
                            }
                            catch (OperationCanceledException)
                            {
                                // task has been canceled
                                // do not update the UI
                                return;
                            }
                            catch (Exception ex)
                            {
                                Trace.Write(ex);
                                // Runs on this worker thread and makes its own blocking HTTP
                                // probe. It may show the server's error page before the status
                                // text below is set.
                                this.DisplayServiceError(servicesPath);

                                this.Dispatcher.Invoke(new Action(() =>
                                {
                                    this.tvStores.DataContext = Enumerable.Empty<Seller>().ToArray();
                                    StatusBarItem.Content = "Incorrect services path";                                    
                                }));
                            }
                        }
                        finally
                        {
                            // task has been canceled
                            // do not update the UI
                            if (!cancellationTokenSource.IsCancellationRequested)
                            {
                                // A cancelled load leaves the progress bar alone, because the load
                                // that replaced it manages the bar.
                                this.Dispatcher.Invoke(new Action(() =>
                                    {
                                        this.progressBar.Visibility = Visibility.Hidden;
                                    }));
                            }
                        }
                    }, cancellationTokenSource.Token);

                // Closing copies this list on the UI thread, hence the lock.
                lock (_tasks)
                {
                    _tasks.Add(task);
                }

                // Stored before Start, so a later LoadStores or closing can cancel this load even
                // if it has not begun.
                this._getSellersCancellationTokenSource = cancellationTokenSource;
                task.Start();
            }
            catch (Exception ex)
            {
                Trace.Write(ex);
            }
        }

        /// <summary>
        /// Sends a GET to the resolved heartbeat address with "/Ping" appended. A successful
        /// response, a non-HTTP failure or any status other than 500 shows nothing. Every exception
        /// is swallowed so that the caller's error handling continues.
        /// </summary>
        private void DisplayServiceError(Uri servicesPath)
        {
            try
            {
                IDependencyResolver resolver = DependencyResolver.Instance.CreateChildResolver();
                var serviceUriResolver = resolver.Resolve<IServiceUriResolver>();
                var uri = serviceUriResolver.ResolveServiceUri<IHeartBeatServiceClient>(new WebStoreContextSettings(servicesPath));
                var heartBeatUri = new Uri(string.Format("{0}/Ping", uri));
                WebRequest heartBeatRequest = WebRequest.Create(heartBeatUri);
                using (heartBeatRequest.GetResponse())
                {
                }
            }
            catch (System.Net.WebException wex)
            {
                // Only an HTTP 500 carries an error page worth showing, so its body is read in
                // full as text.
                var response = wex.Response as HttpWebResponse;
                if (response != null && response.StatusCode == HttpStatusCode.InternalServerError)
                {
                    string reason = string.Empty;
                    using (var stream = response.GetResponseStream())
                    {
                        using (var sr = new StreamReader(stream))
                        {
                            reason = sr.ReadToEnd();
                        }
                    }

                    bool formatted = false;
                    string formattedResponse = null;
                    // HTML is shown as-is and XML is re-indented. Any other content type, or XML
                    // that fails to parse, is HTML-encoded inside a paragraph; a plain body of
                    // a<b, for example, is shown as <p>a&lt;b</p>.
                    if (response.ContentType.StartsWith("text/html"))
                    {
                        formattedResponse = reason;
                        formatted = true;
                    }
                    else if (response.ContentType.StartsWith("application/xml"))
                    {
                        try
                        {
                            using (var ms = new MemoryStream())
                            {
                                // The writer and the reader share one MemoryStream: the document
                                // is written into it, rewound, then read back as indented text.
                                using (var writer = XmlWriter.Create(ms, new XmlWriterSettings() { Encoding = Encoding.UTF8, Indent = true, OmitXmlDeclaration = false }))
                                {
                                    using (var reader = new StreamReader(ms))
                                    {
                                        XmlDocument doc = new XmlDocument();
                                        // With no resolver, LoadXml does not fetch external DTDs
                                        // or entities referenced by the response body.
                                        doc.XmlResolver = null;
                                        doc.LoadXml(reason);
                                        doc.WriteTo(writer);
                                        // Flushing before the seek is needed, otherwise buffered
                                        // output would be missing from the stream when it is read
                                        // back.
                                        writer.Flush();
                                        ms.Flush();
                                        ms.Seek(0, SeekOrigin.Begin);
                                        formattedResponse = reader.ReadToEnd();
                                        formatted = true;
                                    }
                                }
                            }
                        }
                        catch
                        { 
                        }
                    }
                    if (!formatted)
                    {
                        formattedResponse = string.Format(
                        @"<!DOCTYPE html><html xmlns=""http://www.w3.org/1999/xhtml""><head/><body><p>{0}</p></body></html>",
                        WebUtility.HtmlEncode(reason));
                    }

                    this.Dispatcher.Invoke(new Action(
                        () =>
                        {
                            // NavigateToString must run on the UI thread, hence the Invoke from
                            // this worker thread.
                            this.wbServiceError.NavigateToString(formattedResponse);
                            this.wbServiceError.Visibility = Visibility.Visible;
                        }));
                }
            }
            catch
            { 
                
            }

            
        }

        /// <summary>
        /// Called from the load task on a pool thread, so the text box is read inside
        /// Dispatcher.Invoke. Text that new Uri rejects, including empty text, clears the tree,
        /// reports the error, hides the progress bar and returns false.
        /// </summary>
        private bool TryGetServicesPath(out Uri servicesPath)
        {
            Uri servicesPathValue = null;
            // GUI update only in the GuI thread
            this.Dispatcher.Invoke(new Action(() =>
            {
                StatusBarItem.Content = "Verifying services Path";
                try
                {
                    servicesPathValue = new Uri(tbxServicesPath.Text);
                }
                catch (UriFormatException ex)
                {
                    this.tvStores.DataContext = Enumerable.Empty<Seller>().ToArray();
                    StatusBarItem.Content = "Invalid services Path uri";
                    this.progressBar.Visibility = Visibility.Hidden;
                    Trace.Write(ex);
                }
            }));
            servicesPath = servicesPathValue;
            if (servicesPath == null)
            {
                return false;
            }

            return true;
        }

        private void DisplayStores(Seller[] sellers)
        {
            // Runs on the UI thread. Replacing the DataContext rebuilds the tree from the new
            // sellers.
            tvStores.DataContext = sellers;
            StatusBarItem.Content = string.Empty;

            //--> select the desired store
            if (sellers.Any(o => o.Stores.Any()))
            {
                //--> search for the right seller among those with stores, sorted by the presence of the store in the seller
                var seller = sellers.Where(o => o.Stores.Any()).OrderBy(o => o.Stores.Any(oo => oo.StoreId == this.StoreId) ? 0 : 1).First();

                // ContainerFromItem yields null until containers are generated, so the tree is laid
                // out first. UpdateLayout on the seller item generates its store containers before
                // the lookup below.
                tvStores.UpdateLayout();
                // The seller chosen above is the one whose stores contain StoreId. Otherwise it is
                // the first seller with any store, because OrderBy keeps the original order among
                // equal keys. For sellers [A, B] where only B holds StoreId, B is chosen.
                var treeViewItem = tvStores.ItemContainerGenerator.ContainerFromItem(seller) as TreeViewItem;
                if (seller != null && treeViewItem != null)
                {
                    treeViewItem.UpdateLayout();

                    //--> search for the right store
                    var store = seller.Stores.OrderBy(o => o.StoreId == StoreId ? 0 : 1).First();
                    // Likewise picks the matching store, or else the seller's first store. Its
                    // container exists because of the UpdateLayout call just above.
                    var storeTreeViewItem = treeViewItem.ItemContainerGenerator.ContainerFromItem(store) as TreeViewItem;
                    if (storeTreeViewItem != null)
                    {
                        // Selecting updates tvStores.SelectedItem, which ValidateEntry requires to
                        // be a Store.
                        storeTreeViewItem.IsSelected = true;
                    }
                }
            }
            else
            {
                StatusBarItem.Content = "No store found";
            }
        }

        /// <summary>
        /// Validates entry.
        /// </summary>
        private void ValidateEntry()
        {
            // Only enable validation if all required fields are OK
            if (this.tvStores.SelectedItem == null || !(this.tvStores.SelectedItem is Store))
            {
                // A selected Seller node is rejected here just like no selection.
                MessageBox.Show("No store has been selected", "Please select a store", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            Uri servicesPath;
            // Only absolute addresses are accepted here. Text that the load accepted with new Uri
            // can still fail this check.
            if (!Uri.TryCreate(this.tbxServicesPath.Text, UriKind.Absolute, out servicesPath))
            {
                MessageBox.Show("Invalid services Path uri", "Please enter a valid services path", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            // These properties are written only here, so a caller should read them after
            // ShowDialog returns true.
            this.ServicesPath = servicesPath;
            this.StoreId = ((Store)this.tvStores.SelectedValue).StoreId;

            // Close the dialog with a positive result
            this.DialogResult = true;
            this.Close();
        }
    }

    #endregion
}

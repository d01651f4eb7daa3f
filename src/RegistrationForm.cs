/*
 * A WPF user control that collects a person's name, company, address, country and e-mail, checks
 * them, and passes the assembled result to listeners. The constructor loads the XAML, and during
 * that load Connect stores each named control and attaches the visibility, hyperlink and submit
 * handlers; the constructor then fills CountryBox from the machine's specific cultures.
 * OnSubmitClick checks the input in a fixed order and shows one message for the first failure it
 * finds. On success it sets SubmittedData first and then invokes the submitted callback chain,
 * which AddSubmitted and RemoveSubmitted change without taking a lock.
 */
namespace App.Detection
{
    public class RegistrationForm : global::System.Windows.Controls.UserControl, global::System.Windows.Markup.IComponentConnector
    {
        /// <summary>
        /// After construction this holds the entry from GetString89 at index 0, followed by unique
        /// English region names in sorted order; it is also CountryBox's ItemsSource.
        /// </summary>
        public System.Collections.Generic.List<string> Countries;
        
        internal System.Windows.Controls.TextBox FirstNameBox;
        
        internal System.Windows.Controls.TextBox LastNameBox;
        
        internal System.Windows.Controls.TextBox CompanyBox;
        
        internal System.Windows.Controls.TextBox CityBox;
        
        internal System.Windows.Controls.TextBox PostalCodeBox;
        
        internal System.Windows.Controls.TextBox StateBox;
        
        internal System.Windows.Controls.ComboBox CountryBox;
        
        internal System.Windows.Controls.TextBox EmailBox;
        
        internal System.Windows.Controls.TextBox ConfirmEmailBox;
        
        internal System.Windows.Controls.CheckBox TermsCheckBox;
        
        internal System.Windows.Controls.Button SubmitButton;
        
        /// <summary>
        /// Set on the first InitializeComponent call so that later calls do not load the XAML a
        /// second time.
        /// </summary>
        private bool contentLoaded;
        
        /// <summary>
        /// Starts as a no-op delegate, so invoking it with no subscribers does nothing.
        /// </summary>
        private global::App.Detection.RegistrationForm.ResponseCallback submitted = delegate(string data, int endpoint) {};
        
        /// <summary>
        /// Lock-free add: the new chain is built from a snapshot, and CompareExchange stores it
        /// only if the field still holds that snapshot. If another thread changed the field in
        /// between, CompareExchange returns the newer value and the loop retries from it, so no
        /// concurrent change is lost.
        /// </summary>
        public void AddSubmitted(global::App.Detection.RegistrationForm.ResponseCallback handler)
        {
            global::App.Detection.RegistrationForm.ResponseCallback current = this.submitted;
            global::App.Detection.RegistrationForm.ResponseCallback previous;
            do
            {
                previous = current;
                // Delegate.Combine returns a new chain and leaves previous unchanged, so a failed
                // exchange discards only this local result.
                global::App.Detection.RegistrationForm.ResponseCallback combined = (global::App.Detection.RegistrationForm.ResponseCallback) global::System.Delegate.Combine(previous, handler);
                current = global::System.Threading.Interlocked.CompareExchange<global::App.Detection.RegistrationForm.ResponseCallback>(ref this.submitted, combined, previous);
            }
            while ((object) current != (object) previous);
        }
        
        /// <summary>
        /// Uses the same compare-and-retry loop as AddSubmitted. Delegate.Remove drops the last
        /// occurrence of handler; if handler is absent it returns the chain unchanged, and the
        /// exchange then succeeds at once.
        /// </summary>
        public void RemoveSubmitted(global::App.Detection.RegistrationForm.ResponseCallback handler)
        {
            global::App.Detection.RegistrationForm.ResponseCallback current = this.submitted;
            global::App.Detection.RegistrationForm.ResponseCallback previous;
            do
            {
                previous = current;
                global::App.Detection.RegistrationForm.ResponseCallback reduced = (global::App.Detection.RegistrationForm.ResponseCallback) global::System.Delegate.Remove(previous, handler);
                current = global::System.Threading.Interlocked.CompareExchange<global::App.Detection.RegistrationForm.ResponseCallback>(ref this.submitted,
                                                                                                reduced, previous);
            }
            while ((object) current != (object) previous);
        }
        
        /// <summary>
        /// Filled only after all checks pass, and before the callback runs, so handlers can read
        /// the new value.
        /// </summary>
        public string SubmittedData = string.Empty;
        
        /// <summary>
        /// InitializeComponent must run first, because Connect assigns CountryBox during that load
        /// and the code below uses it.
        /// </summary>
        public RegistrationForm()
        {
            this.InitializeComponent();
            this.Countries = new System.Collections.Generic.List<string>();
            foreach (System.Globalization.CultureInfo culture in
                     System.Globalization.CultureInfo.GetCultures(
                         global::System.Globalization.CultureTypes.SpecificCultures))
            {
                // Several specific cultures map to one region (en-US and es-US both give United
                // States), so the Contains check keeps a single entry per name.
                System.Globalization.RegionInfo region = new global::System.Globalization.RegionInfo(culture.Name);
                if (!this.Countries.Contains(region.EnglishName))
                {
                    this.Countries.Add(region.EnglishName);
                }
            }
            
            System.Collections.Generic.List<string> sorted;
            // The identity key sorts with the default string comparer, which follows the current
            // culture.
            sorted = global::System.Linq.Enumerable.ToList<string>(
                global::System.Linq.Enumerable.OrderBy<string, string>((global::System.Collections.Generic.IEnumerable<string>) this.Countries,
                                                                       (global::System.Func<string, string>) ((string name) => name)));
            global::System.Collections.Generic.List<string> list = sorted;
            string placeholder = global::App.StringTable.GetString89();
            // The entry is inserted after sorting so it stays at index 0 whatever its text; sorted
            // and list point to the same List.
            sorted.Insert(0, placeholder);
            this.Countries = list;
            this.CountryBox.ItemsSource = this.Countries;
            // Index 0 is the inserted entry, which OnSubmitClick treats as no country chosen.
            this.CountryBox.SelectedIndex = 0;
        }
        
        /// <summary>
        /// IsVisibleChanged fires on both hide and show, so the text fields and the country choice
        /// are reset each time. TermsCheckBox and SubmittedData are left as they are.
        /// </summary>
        private void OnVisibleChanged(object sender, global::System.Windows.DependencyPropertyChangedEventArgs e)
        {
            this.FirstNameBox.Text = string.Empty;
            this.LastNameBox.Text = string.Empty;
            this.EmailBox.Text = string.Empty;
            this.ConfirmEmailBox.Text = string.Empty;
            this.CountryBox.SelectedIndex = 0;
            this.StateBox.Text = string.Empty;
            this.PostalCodeBox.Text = string.Empty;
            this.CityBox.Text = string.Empty;
            this.CompanyBox.Text = string.Empty;
        }
        
        private void OnSubmitClick(object sender, global::System.Windows.RoutedEventArgs e)
        {
            // Only the e-mail is trimmed before the empty test; the other required fields are
            // tested as typed.
            string email = this.EmailBox.Text.Trim();
            // The required fields are first name, last name, state, both e-mail boxes and a
            // country other than index 0; company, city and postal code may be blank.
            if (string.IsNullOrEmpty(this.FirstNameBox.Text) || string.IsNullOrEmpty(this.LastNameBox.Text) || string.IsNullOrEmpty(this.StateBox.Text) || string.IsNullOrEmpty(email) || string.IsNullOrEmpty(this.ConfirmEmailBox.Text) || this.CountryBox.SelectedIndex == 0)
            {
                global::Helpers.ShowOk(global::App.StringTable.GetString23(), global::App.StringTable.GetString90(), 0, true);
            }
            else
            {
                string emailPattern = global::App.StringTable.GetString91();
                // Regex.Match succeeds if the pattern matches anywhere in the string, unless the
                // pattern itself is anchored; IgnoreCase makes letter case irrelevant.
                if (!global::System.Text.RegularExpressions.Regex.Match(email, emailPattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase)
                         .Success)
                {
                    global::Helpers.ShowOk(global::App.StringTable.GetString23(), global::App.StringTable.GetString92(), 0, true);
                }
                else
                {
                    if (string.Compare(email, this.ConfirmEmailBox.Text.Trim()) != 0)
                    {
                        global::Helpers.ShowOk(global::App.StringTable.GetString23(), global::App.StringTable.GetString93(), 0, true);
                    }
                    else if (this.TermsCheckBox.IsChecked == false)
                    {
                        global::Helpers.ShowOk(global::App.StringTable.GetString23(), global::App.StringTable.GetString94(), 0, true);
                    }
                    else
                    {
                        string firstName = this.FirstNameBox.Text.Trim();
                        string lastName = this.LastNameBox.Text.Trim();
                        string company = this.CompanyBox.Text.Trim();
                        string state = this.StateBox.Text.Trim();
                        string city = this.CityBox.Text.Trim();
                        string token = global::Helpers.hh(12);
                        // Separators from the string table alternate with the trimmed values in
                        // this order: first name, last name, city, company, postal code, state,
                        // country text, lowercased e-mail, then token.
                        string request = string.Concat(new[]
                        {
                            global::App.StringTable.GetString95(), firstName, global::App.StringTable.GetString96(), lastName, global::App.StringTable.GetString97(), city, global::App.StringTable.GetString98(),
                            company, global::App.StringTable.GetString99(), this.PostalCodeBox.Text.Trim(), global::App.StringTable.GetString100(), state, global::App.StringTable.GetString101(),
                            this.CountryBox.SelectedItem.ToString().Trim(), global::App.StringTable.GetString102(), email.ToLower(),
                            global::App.StringTable.GetString103(), token, global::App.StringTable.GetString104()
                        });
                        // Holds only first name, last name, state, lowercased e-mail, company and
                        // city; postal code, country and token are not included.
                        this.SubmittedData = global::App.StringTable.GetString105() + firstName + global::App.StringTable.GetString106() + lastName + global::App.StringTable.GetString107() + state +
                                  global::App.StringTable.GetString108() + email.ToLower() + global::App.StringTable.GetString109() + company + global::App.StringTable.GetString110() +
                                  city + global::App.StringTable.GetString111();
                        // Each subscriber is called in turn on the UI thread, with the request
                        // string and Helpers.Endpoints.ew as the int argument.
                        this.submitted?.Invoke(request, global::Helpers.Endpoints.ew);
                    }
                }
            }
        }
        
        private void OnRequestNavigate(object sender, global::System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // Opens the link's absolute URI through the shell, using the verb from GetString112,
            // instead of navigating inside the control.
            global::System.Diagnostics.Process.Start(new global::System.Diagnostics.ProcessStartInfo
                                                     {
                                                         FileName = e.Uri.AbsoluteUri, UseShellExecute = true,
                                                         Verb = global::App.StringTable.GetString112()
                                                     });
            // Marking the event handled stops any further handling of the navigation request.
            e.Handled = true;
        }
        
        /// <summary>
        /// Runs the XAML load only once. LoadComponent parses the resource and calls Connect for
        /// each connection id found in the markup.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            if (this.contentLoaded)
            {
                return;
            }
            this.contentLoaded = true;
            global::System.Uri resourceLocater = new global::System.Uri(global::App.StringTable.GetString113(), global::System.UriKind.Relative);
            
            global::System.Windows.Application.LoadComponent(this, resourceLocater);
        }
        
        /// <summary>
        /// Each id must match the order of connection points in the compiled XAML; a mismatch would
        /// cast the wrong element and throw InvalidCastException.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        void global::System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                // Id 1 is the control itself, so OnVisibleChanged listens to its own visibility.
                case 1:
                    ((global::App.Detection.RegistrationForm)(target)).IsVisibleChanged +=
                        new global::System.Windows.DependencyPropertyChangedEventHandler(this.OnVisibleChanged);
                    break;
                case 2:
                    this.FirstNameBox = ((global::System.Windows.Controls.TextBox)(target));
                    break;
                case 3:
                    this.LastNameBox = ((global::System.Windows.Controls.TextBox)(target));
                    break;
                case 4:
                    this.CompanyBox = ((global::System.Windows.Controls.TextBox)(target));
                    break;
                case 5:
                    this.CityBox = ((global::System.Windows.Controls.TextBox)(target));
                    break;
                case 6:
                    this.PostalCodeBox = ((global::System.Windows.Controls.TextBox)(target));
                    break;
                case 7:
                    this.StateBox = ((global::System.Windows.Controls.TextBox)(target));
                    break;
                case 8:
                    this.CountryBox = ((global::System.Windows.Controls.ComboBox)(target));
                    break;
                case 9:
                    this.EmailBox = ((global::System.Windows.Controls.TextBox)(target));
                    break;
                case 10:
                    this.ConfirmEmailBox = ((global::System.Windows.Controls.TextBox)(target));
                    break;
                case 11:
                    this.TermsCheckBox = ((global::System.Windows.Controls.CheckBox)(target));
                    break;
                // Id 12 is a Hyperlink; it gets no field and is only given the navigation handler.
                case 12:
                    ((global::System.Windows.Documents.Hyperlink)(target)).RequestNavigate +=
                        new global::System.Windows.Navigation.RequestNavigateEventHandler(this.OnRequestNavigate);
                    break;
                // The submit button is both stored and wired, so OnSubmitClick runs on every
                // click.
                case 13:
                    this.SubmitButton = ((global::System.Windows.Controls.Button)(target));
                    
                    this.SubmitButton.Click += new global::System.Windows.RoutedEventHandler(this.OnSubmitClick);
                    
                    break;
                default:
                    this.contentLoaded = true;
                    break;
            }
        }
        
        /// <summary>
        /// Signature of the submitted callbacks: OnSubmitClick passes the assembled request as the
        /// string and the endpoint value as the int.
        /// </summary>
        public delegate void ResponseCallback(string p0, int p1);
    }
}

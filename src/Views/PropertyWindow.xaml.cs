/*
 * Collects archive details for a single file and uploads it through ArchiveService. The
 * constructor fills the header from the file info and the signed-in profile, wires the handlers,
 * then starts six lookup loads that run side by side and fill the pick lists. The fields depend on
 * each other: a document category loads its document names, and a customer filters the cached
 * project list and loads tasks. A selected project also writes its customer into the customer
 * field and loads its own tasks. Counter fields drop late results from older requests. Send
 * validates the form, calls the archive service and closes with a dialog result; logout closes the
 * same way but also sets LoggedOut.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Alvofen.App.Models;
using Alvofen.App.Services;
using Alvofen.App.Services.Api;
using Alvofen.App.Views.Controls;

namespace Alvofen.App.Views;

public partial class PropertyWindow : Window
{
    /// <summary>
    /// Grey used for progress and neutral status text. Each error path switches the shared status
    /// line to ErrorBrush, and the next progress message switches it back to this brush.
    /// </summary>
    private static readonly Brush MutedBrush = new SolidColorBrush(
        Color.FromRgb(0x6B, 0x72, 0x80));

    private static readonly Brush ErrorBrush = new SolidColorBrush(
        Color.FromRgb(0xE5, 0x39, 0x35));

    /// <summary>
    /// Path of the file being archived; it is passed unchanged to CreateDocumentArchiveAsync on
    /// send.
    /// </summary>
    private readonly string _file;
    /// <summary>
    /// Maps each loaded or newly created document name to its category, so picking a name can fill
    /// in the category field. Keys ignore case, so names that differ only in case share one entry
    /// and the last one written wins.
    /// </summary>
    private readonly Dictionary<string, string> _docNameToCategory =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Trimmed category whose document names were last requested. It lets a repeat commit skip
    /// reloading, and it lets a load that finishes late see that the user has since moved to
    /// another category.
    /// </summary>
    private string _docNameCategory = "";
    /// <summary>
    /// Set when the last document-name load failed, so committing the same category again retries
    /// the load instead of being skipped.
    /// </summary>
    private bool _docNameLoadFailed;
    /// <summary>
    /// Every project fetched once at startup. Filtering by customer is done here in memory, not
    /// with one request per customer.
    /// </summary>
    private List<JsonElement> _allProjects = new();
    /// <summary>
    /// Becomes true only when the project fetch succeeds. Until then, a customer commit shows a
    /// loading placeholder instead of filtering an empty list.
    /// </summary>
    private bool _projectsLoaded;
    /// <summary>
    /// Customer id last handled by OnCustomerCommitted. It starts as null, which also matches "no
    /// selection", so a commit that changes nothing returns early and keeps the project and task
    /// fields as they are.
    /// </summary>
    private string? _lastProjectCustomerId;
    /// <summary>
    /// Counter raised by every task load and by clearing the customer. A load keeps the value it
    /// took and, after its await, gives up if the counter has moved on. For example, a customer
    /// load takes 3, then a project pick takes 4; when the customer result comes back, 3 != 4 and
    /// it is dropped.
    /// </summary>
    private int _taskLoadToken;
    /// <summary>
    /// Number of startup lookups still running; the status text clears when it reaches zero.
    /// </summary>
    private int _pendingInitialLoads;

    /// <summary>
    /// Both logout and a successful send close with DialogResult true, so the caller reads this to
    /// tell them apart.
    /// </summary>
    public bool LoggedOut { get; private set; }

    public PropertyWindow(string filePath)
    {
        InitializeComponent();
        _file = filePath;

        var info = DocumentInfoService.GetDocumentInfo(filePath);
        var user = AuthService.GetProfile();

        // Shows the detected file type if there is one, otherwise the extension.
        var fileTypeText = string.IsNullOrEmpty(info.FileType)
            ? info.Extension
            : info.FileType;
        SubtitleLabel.Text = info.Filename + " - " + fileTypeText;

        // Falls back to a generic label when there is no profile or no full name.
        AccountNameLabel.Text = user?.FullName is { Length: > 0 } n ? n : "Signed in";
        // Uses the user field if it is non-empty, then the mobile number, then an empty string. An
        // empty result hides the label.
        var accountMeta = user?.User is { Length: > 0 } u ? u : user?.MobileNo ?? "";
        AccountMetaLabel.Text = accountMeta;
        AccountMetaLabel.Visibility = accountMeta.Length > 0
            ? Visibility.Visible
            : Visibility.Collapsed;

        YearField.Placeholder = "Select financial year";

        // Document name, project and task stay locked until the field they depend on (category or
        // customer) is committed. The commit handlers below unlock them.
        DocNameField.IsEnabled = false;
        ProjectField.IsEnabled = false;
        ProjectField.Placeholder = "Select customer first";
        TaskField.IsEnabled = false;
        TaskField.Placeholder = "Select customer first";

        // All handlers are attached before LoadDropdowns starts, so a commit made while data is
        // loading is still handled.
        LogoutButton.Click += (_, _) => DoLogout();
        CancelButton.Click += (_, _) => { DialogResult = false; Close(); };
        SendButton.Click += async (_, _) => await DoSendAsync();
        AddDocCategoryButton.Click += async (_, _) => await AddDocumentCategoryAsync();
        AddDocNameButton.Click += async (_, _) => await AddDocumentNameAsync();
        AddFiscalYearButton.Click += async (_, _) => await AddFiscalYearAsync();

        DocCategoryField.Committed += OnDocCategoryCommitted;
        DocNameField.Committed += OnDocNameCommitted;
        CustomerField.Committed += OnCustomerCommitted;
        ProjectField.Committed += OnProjectCommitted;
        LinkProjectTaskToggle.Checked += (_, _) => SetProjectTaskVisible(true);
        LinkProjectTaskToggle.Unchecked += (_, _) => SetProjectTaskVisible(false);

        // Returns without waiting. The window opens at once and the lists fill in as each request
        // completes.
        LoadDropdowns();
    }

    /// <summary>
    /// Shows or hides the project and task rows together. Hiding also empties their text, so
    /// Validate has nothing to reject in fields the user cannot see.
    /// </summary>
    private void SetProjectTaskVisible(bool visible)
    {
        var v = visible ? Visibility.Visible : Visibility.Collapsed;
        ProjectLabel.Visibility = v;
        ProjectField.Visibility = v;
        TaskLabel.Visibility = v;
        TaskField.Visibility = v;
        if (!visible)
        {
            ProjectField.Text = "";
            TaskField.Text = "";
        }
    }

    private void LoadDropdowns()
    {
        // Six independent initial requests (doc_categories, customers,
        // projects, fiscal_years, teams, document_statuses). Each one
        // populates its own combo; we just track when the last one finishes
        // so we can clear the "Loading data..." status text.
        _pendingInitialLoads = 6;
        // The loaded counter must equal the number of loads started below, or the status text
        // clears too early or never. Each load decrements it in its finally block, whether it
        // succeeds or fails.
        StatusLabel.Foreground = MutedBrush;
        StatusLabel.Text = "Loading data...";
        _ = LoadCategoriesAsync();
        _ = LoadCustomersAsync();
        _ = LoadProjectsAsync();
        _ = LoadFiscalYearsAsync();
        _ = LoadTeamsAsync();
        _ = LoadDocumentStatusesAsync();
    }

    /// <summary>
    /// Runs once per startup load. It clears the status text only after the last of the six
    /// completes, in whatever order they finish.
    /// </summary>
    private void OnInitialLoadFinished()
    {
        _pendingInitialLoads--;
        if (_pendingInitialLoads <= 0)
        {
            StatusLabel.Text = "";
        }
    }

    private async Task LoadCategoriesAsync()
    {
        try
        {
            var categories = await DocumentsService.GetDocumentCategoriesAsync();
            // Each category string is used as both the label and the data of its option.
            var opts = categories.Select(c => new LookupOption(c, c));
            DocCategoryField.SetOptions(opts);
            DocCategoryField.Placeholder = "Select document category";
        }
        catch (Exception ex)
        {
            SetLoadError("doc_categories", ex.Message);
        }
        finally { OnInitialLoadFinished(); }
    }

    private async Task LoadFiscalYearsAsync()
    {
        try
        {
            // Each fiscal year string is used as both the label and the data of its option.
            var years = await FiscalYearsService.GetFiscalYearsAsync();
            var opts = years.Select(fy => new LookupOption(fy, fy));
            YearField.SetOptions(opts);
            YearField.Placeholder = "Select financial year";
        }
        catch (Exception ex)
        {
            SetLoadError("fiscal_years", ex.Message);
        }
        finally { OnInitialLoadFinished(); }
    }

    private async Task LoadCustomersAsync()
    {
        try
        {
            var raw = await CustomersService.GetAllCustomersAsync();
            // Labels a customer by its customer_name field, or by name when that is empty. Records
            // with neither are left out, and the whole JSON record is kept as the option's data.
            var opts = raw
                .Select(c => new { Name = FirstNonEmpty(c.GetStringOrEmpty("customer_name"), c.GetStringOrEmpty("name")), Data = c })
                .Where(x => x.Name.Length > 0)
                .Select(x => new LookupOption(x.Name, x.Data));
            CustomerField.SetOptions(opts);
            CustomerField.Placeholder = "Select customer";
        }
        catch (Exception ex) { SetLoadError("customers", ex.Message); }
        finally { OnInitialLoadFinished(); }
    }

    private async Task LoadTeamsAsync()
    {
        try
        {
            // Team records are labelled by their name field; records with no name are dropped.
            var raw = await TeamsService.GetTeamsForCurrentUserAsync();
            var opts = raw
                .Select(t => new { Name = t.GetStringOrEmpty("name"), Data = t })
                .Where(x => x.Name.Length > 0)
                .Select(x => new LookupOption(x.Name, x.Data));
            TeamMemberField.SetOptions(opts);
            TeamMemberField.Placeholder = "Select team member";
        }
        catch (Exception ex) { SetLoadError("teams", ex.Message); }
        finally { OnInitialLoadFinished(); }
    }

    private async Task LoadDocumentStatusesAsync()
    {
        try
        {
            // Status records are labelled by their name field; the send step later reads that same
            // field from the selected status.
            var raw = await DocumentStatusService.GetAllDocumentStatusesAsync();
            var opts = raw
                .Select(s => new { Name = s.GetStringOrEmpty("name"), Data = s })
                .Where(x => x.Name.Length > 0)
                .Select(x => new LookupOption(x.Name, x.Data));
            DocumentStatusField.SetOptions(opts);
            DocumentStatusField.Placeholder = "Select document status";
        }
        catch (Exception ex) { SetLoadError("document statuses", ex.Message); }
        finally { OnInitialLoadFinished(); }
    }

    private async Task LoadProjectsAsync()
    {
        try
        {
            // The cache is replaced only if the request succeeds; on failure it stays empty and
            // _projectsLoaded stays false.
            _allProjects = await ProjectsService.GetAllProjectsAsync();
            _projectsLoaded = true;
            // ProjectField is enabled only after a customer has been committed. If that happened
            // while projects were still loading, the list is filtered now, because the customer
            // handler could only show a loading placeholder.
            if (ProjectField.IsEnabled)
            {
                ApplyProjectsForSelectedCustomer();
                ProjectField.Placeholder = "Select project";
                // The user may have selected a customer while we were still loading;
                // if no project is selected, load the tasks for that customer.
                if (ProjectField.GetSelectedData() == null
                    && CustomerField.GetSelectedData() is JsonElement cust)
                {
                    // The customer's earlier task load ran against an empty project cache and
                    // found nothing, so it is run again now that the cache is filled.
                    _ = LoadTasksForCustomerAsync(cust.GetStringOrEmpty("name"));
                }
            }
        }
        catch (Exception ex) { SetLoadError("projects", ex.Message); }
        finally { OnInitialLoadFinished(); }
    }

    /// <summary>
    /// Returns the first argument unless it is empty. For example, ("", "ACME") gives "ACME"; if
    /// both are empty, the result is empty.
    /// </summary>
    private static string FirstNonEmpty(string a, string b) => a.Length > 0 ? a : b;

    /// <summary>
    /// Writes a failed-load message in red on the shared status line. The key names which lookup
    /// failed.
    /// </summary>
    private void SetLoadError(string key, string message)
    {
        StatusLabel.Foreground = ErrorBrush;
        StatusLabel.Text = "Failed to load " + key + ": " + message;
    }

    private void OnDocCategoryCommitted()
    {
        var category = DocCategoryField.GetSelectedLabel();
        _ = LoadDocNamesForCategoryAsync(category);
    }

    /// <summary>
    /// Reloads the document names for the committed category and ignores a repeat commit of the
    /// category that is already loaded. An empty category disables the name field. Any other
    /// category enables it at once with a loading placeholder, and the options arrive after the
    /// request.
    /// </summary>
    private async Task LoadDocNamesForCategoryAsync(string category)
    {
        category = category.Trim();
        // A repeat commit of the same category does nothing unless the previous attempt failed.
        if (category == _docNameCategory && !_docNameLoadFailed) return;
        _docNameCategory = category;
        _docNameLoadFailed = false;
        // The old name-to-category entries and options are removed before the request, so names
        // from the previous category cannot be picked while the new list loads.
        _docNameToCategory.Clear();
        DocNameField.SetOptions(Enumerable.Empty<LookupOption>());

        if (category.Length == 0)
        {
            DocNameField.IsEnabled = false;
            DocNameField.Placeholder = "Select document category first";
            return;
        }
        DocNameField.IsEnabled = true;
        DocNameField.Placeholder = "Loading document names...";
        try
        {
            var raw = await DocumentsService.GetDocumentNamesAsync(category);
            if (category != _docNameCategory) return;   // user changed again mid-load
            var opts = new List<LookupOption>();
            foreach (var d in raw)
            {
                // Records with an empty document_names field are skipped. The rest also record
                // their category, which the name commit handler uses.
                var name = d.GetStringOrEmpty("document_names");
                if (name.Length == 0) continue;
                _docNameToCategory[name] = d.GetStringOrEmpty("document_category");
                opts.Add(new LookupOption(name, d));
            }
            DocNameField.SetOptions(opts);
            DocNameField.Placeholder = opts.Count > 0
                ? "Select document name"
                : "No document names for this category";
        }
        catch (Exception ex)
        {
            // A failure from a request the user has already replaced is ignored. Otherwise the
            // failed flag is set so the next commit of this category tries again.
            if (category != _docNameCategory) return;
            _docNameLoadFailed = true;
            StatusLabel.Foreground = ErrorBrush;
            StatusLabel.Text = "Failed to load doc_names: " + ex.Message;
        }
    }

    /// <summary>
    /// When the chosen name has a recorded non-empty category, that category is written into the
    /// category field. The lookup uses the map filled by the last name load or by a name creation.
    /// </summary>
    private void OnDocNameCommitted()
    {
        var name = DocNameField.GetSelectedLabel();
        if (name.Length == 0) return;
        if (_docNameToCategory.TryGetValue(name, out var cat) && cat.Length > 0)
        {
            DocCategoryField.Text = cat;
        }
    }

    /// <summary>
    /// Reacts to a customer commit by resetting project and task. It returns early when the
    /// selected customer id is the same as last time, so re-committing the same customer keeps the
    /// project and task already chosen.
    /// </summary>
    private void OnCustomerCommitted()
    {
        // The customer id is the record's name field. It is null only when nothing is selected,
        // which is what the early-return comparison relies on.
        var hasSelection = CustomerField.GetSelectedData() is JsonElement;
        var customerId = CustomerField.GetSelectedData() is JsonElement c
            ? c.GetStringOrEmpty("name")
            : (string?)null;

        if (customerId == _lastProjectCustomerId) return;
        _lastProjectCustomerId = customerId;

        ProjectField.IsEnabled = hasSelection;
        ProjectField.Text = "";
        TaskField.IsEnabled = hasSelection;
        TaskField.Text = "";

        // Clearing the customer empties and locks project and task. It also raises the token, so a
        // task result still on its way is thrown away instead of filling a field that should be
        // empty.
        if (!hasSelection)
        {
            ProjectField.SetOptions(Enumerable.Empty<LookupOption>());
            ProjectField.Placeholder = "Select customer first";
            _taskLoadToken++;    // invalidate any in-flight task fetch
            TaskField.SetOptions(Enumerable.Empty<LookupOption>());
            TaskField.Placeholder = "Select customer first";
            return;
        }

        // Filters right away if the project cache is ready. If not, LoadProjectsAsync filters once
        // it finishes, because ProjectField is enabled by this point.
        if (_projectsLoaded)
        {
            ApplyProjectsForSelectedCustomer();
            ProjectField.Placeholder = "Select project";
        }
        else
        {
            ProjectField.Placeholder = "Loading projects...";
        }

        // Not null here, because the no-selection case returned above.
        _ = LoadTasksForCustomerAsync(customerId!);
    }

    /// <summary>
    /// Fills the project list from the cache, keeping projects whose customer field equals the
    /// selected customer's name. With no customer selected, the id is empty and every project is
    /// kept. Labels use project_name, or name when that is empty, and projects with neither are
    /// left out.
    /// </summary>
    private void ApplyProjectsForSelectedCustomer()
    {
        var customerId = CustomerField.GetSelectedData() is JsonElement c
            ? c.GetStringOrEmpty("name")
            : "";
        var opts = _allProjects
            .Where(p => customerId.Length == 0 || p.GetStringOrEmpty("customer") == customerId)
            .Select(p => new { Name = FirstNonEmpty(p.GetStringOrEmpty("project_name"), p.GetStringOrEmpty("name")), Data = p })
            .Where(x => x.Name.Length > 0)
            .Select(x => new LookupOption(x.Name, x.Data));
        ProjectField.SetOptions(opts);
    }

    /// <summary>
    /// Picks which task list to load after the project field is committed: the chosen project's own
    /// tasks, or the customer's combined tasks when the project was cleared.
    /// </summary>
    private void OnProjectCommitted()
    {
        if (ProjectField.GetSelectedData() is not JsonElement proj)
        {
            // User cleared the project — fall back to the customer's default tasks.
            if (CustomerField.GetSelectedData() is JsonElement cust)
            {
                _ = LoadTasksForCustomerAsync(cust.GetStringOrEmpty("name"));
            }
            return;
        }

        // Project's "customer" field says which customer this project belongs
        // to. Auto-select it so the user doesn't have to pick it manually, then
        // load the project's own tasks.
        var projCustomerId = proj.GetStringOrEmpty("customer");
        if (projCustomerId.Length > 0)
        {
            // Writes the project's customer value into the customer field's text.
            CustomerField.Text = projCustomerId;
        }

        var projectName = proj.GetStringOrEmpty("name");
        if (projectName.Length > 0)
        {
            // Projects are identified by their name field for the task request; if it is empty, no
            // task load starts.
            _ = LoadTasksForProjectAsync(projectName);
        }
    }

    private async Task LoadTasksForProjectAsync(string projectId)
    {
        // Takes a new token and empties the task list at once, so tasks from the previous project
        // or customer are never shown while this request runs.
        var token = ++_taskLoadToken;
        TaskField.SetOptions(Enumerable.Empty<LookupOption>());
        TaskField.Placeholder = "Loading tasks...";
        try
        {
            var raw = await TasksService.GetTasksForProjectAsync(projectId);
            if (token != _taskLoadToken) return;   // customer changed; drop stale result
            ApplyTaskOptions(raw, "No open tasks for this project");
        }
        catch (Exception ex)
        {
            if (token != _taskLoadToken) return;
            StatusLabel.Foreground = ErrorBrush;
            StatusLabel.Text = "Failed to load tasks: " + ex.Message;
        }
    }

    /// <summary>
    /// Collects the ids of all cached projects that belong to the customer and asks for their tasks
    /// in one request. If the cache is still empty, none are found; LoadProjectsAsync then repeats
    /// this call once projects arrive.
    /// </summary>
    private async Task LoadTasksForCustomerAsync(string customerId)
    {
        // The same token scheme as the project path: a newer load or a customer clear in
        // OnCustomerCommitted makes this result stale.
        var token = ++_taskLoadToken;
        TaskField.SetOptions(Enumerable.Empty<LookupOption>());
        TaskField.Placeholder = "Loading tasks...";
        var projectIds = _allProjects
            .Where(p => p.GetStringOrEmpty("customer") == customerId)
            .Select(p => p.GetStringOrEmpty("name"))
            .Where(id => id.Length > 0)
            .ToList();
        // With no matching projects there is no request; unless a newer load has started, the
        // placeholder just reports that there are no tasks.
        if (projectIds.Count == 0)
        {
            if (token != _taskLoadToken) return;
            TaskField.Placeholder = "No open tasks for this customer";
            return;
        }
        try
        {
            var raw = await TasksService.GetTasksForProjectsAsync(projectIds);
            if (token != _taskLoadToken) return;
            ApplyTaskOptions(raw, "No open tasks for this customer");
        }
        catch (Exception ex)
        {
            if (token != _taskLoadToken) return;
            StatusLabel.Foreground = ErrorBrush;
            StatusLabel.Text = "Failed to load tasks: " + ex.Message;
        }
    }

    /// <summary>
    /// Builds task options labelled by subject, or by name when subject is empty, and drops tasks
    /// with neither. The given empty message becomes the placeholder when nothing is left, so each
    /// caller can word it for a project or a customer.
    /// </summary>
    private void ApplyTaskOptions(List<JsonElement> tasks, string emptyMessage)
    {
        var opts = tasks
            .Select(t => new { Name = FirstNonEmpty(t.GetStringOrEmpty("subject"), t.GetStringOrEmpty("name")), Data = t })
            .Where(x => x.Name.Length > 0)
            .Select(x => new LookupOption(x.Name, x.Data))
            .ToList();
        TaskField.SetOptions(opts);
        TaskField.Placeholder = opts.Count > 0 ? "Select task" : emptyMessage;
    }

    /// <summary>
    /// While a create call runs, all three add buttons are disabled so two creations cannot
    /// overlap. When it ends, the status line keeps the result the call has set.
    /// </summary>
    private void SetCreatingOption(bool isCreating, string message = "")
    {
        AddDocCategoryButton.IsEnabled = !isCreating;
        AddDocNameButton.IsEnabled = !isCreating;
        AddFiscalYearButton.IsEnabled = !isCreating;
        ProgressIndicator.Visibility = isCreating ? Visibility.Visible : Visibility.Collapsed;
        // The status line is set to the muted colour both when creating starts and when it ends,
        // so a success message set by the caller shows in grey.
        StatusLabel.Foreground = MutedBrush;
        if (isCreating)
        {
            StatusLabel.Text = message;
        }
    }

    private async Task AddDocumentCategoryAsync()
    {
        // Cancel returns null, and blank or whitespace-only input trims to empty; in both cases
        // nothing is sent.
        var category = PromptText("Add Document Category", "Document category:", "")?.Trim();
        if (string.IsNullOrEmpty(category))
        {
            return;
        }

        SetCreatingOption(true, "Creating document category...");
        try
        {
            var created = await DocumentsService.CreateDocumentCategoryAsync(category);
            // Uses the first non-empty value in argument order. If the response carries none of
            // these fields, it uses the typed category.
            var label = FirstNonEmptyLabel(
                created.GetStringOrEmpty("document_category"),
                created.GetStringOrEmpty("category"),
                created.GetStringOrEmpty("name"),
                category);
            // The new category goes to the front of the list and becomes the selection, using the
            // returned label as both the label and the data.
            DocCategoryField.PrependAndSelect(label, label);
            StatusLabel.Text = "Document category created.";
        }
        catch (Exception ex)
        {
            // The progress text is cleared before the error box, and SetCreatingOption(false) in
            // finally leaves the text as it is.
            StatusLabel.Text = "";
            MessageBox.Show("Failed to create document category:\n\n" + ex.Message,
                "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            SetCreatingOption(false);
        }
    }

    private async Task AddDocumentNameAsync()
    {
        // The category currently selected on the form becomes the dialog's starting choice.
        var categoryHint = DocCategoryField.GetSelectedLabel();
        var request = PromptDocumentName("", categoryHint);
        if (request is null)
        {
            return;
        }

        // PromptDocumentName has already checked that both parts are non-empty and has put the
        // category into the form's category field.
        var (name, category) = request.Value;

        SetCreatingOption(true, "Creating document name...");
        try
        {
            var created = await DocumentsService.CreateDocumentNameAsync(name, category);
            // Takes the first non-empty of document_names, document_name and name from the
            // response, and falls back to the name that was typed.
            var label = FirstNonEmptyLabel(
                created.GetStringOrEmpty("document_names"),
                created.GetStringOrEmpty("document_name"),
                created.GetStringOrEmpty("name"),
                name);
            // Prefers the category the server returns. If there is none, it uses the form's
            // selected category, so the new name maps to its category in the same way loaded names
            // do.
            var returnedCategory = created.GetStringOrEmpty("document_category");
            var effectiveCategory = returnedCategory.Length > 0
                ? returnedCategory
                : DocCategoryField.GetSelectedLabel();
            _docNameToCategory[label] = effectiveCategory;
            DocNameField.PrependAndSelect(label, label);
            if (effectiveCategory.Length > 0)
            {
                DocCategoryField.Text = effectiveCategory;
            }
            StatusLabel.Text = "Document name created.";
        }
        catch (Exception ex)
        {
            StatusLabel.Text = "";
            MessageBox.Show("Failed to create document name:\n\n" + ex.Message,
                "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            SetCreatingOption(false);
        }
    }

    /// <summary>
    /// Takes a fiscal year from the prompt, sends it to FiscalYearsService and puts the returned
    /// label at the front of the year list as the selection.
    /// </summary>
    private async Task AddFiscalYearAsync()
    {
        var value = PromptText("Add Financial Year",
            "Financial year (e.g. 2026 or 2026-2027):", "")?.Trim();
        if (string.IsNullOrEmpty(value))
        {
            return;
        }

        SetCreatingOption(true, "Creating financial year...");
        try
        {
            var created = await FiscalYearsService.CreateFiscalYearAsync(value);
            var label = FirstNonEmptyLabel(
                created.GetStringOrEmpty("year"),
                created.GetStringOrEmpty("name"),
                value);
            YearField.PrependAndSelect(label, label);
            StatusLabel.Text = "Financial year created.";
        }
        catch (Exception ex)
        {
            StatusLabel.Text = "";
            MessageBox.Show("Failed to create financial year:\n\n" + ex.Message,
                "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            SetCreatingOption(false);
        }
    }

    /// <summary>
    /// Returns the first non-empty string in argument order, or an empty string if every candidate
    /// is empty. For example, ("", "GST", "typed") gives "GST".
    /// </summary>
    private static string FirstNonEmptyLabel(params string[] candidates)
    {
        return candidates.FirstOrDefault(c => c.Length > 0) ?? "";
    }

    // Create a new-record dialog with a single-line value box.
    private string? PromptText(string title, string message, string initialValue)
    {
        // A small modal window owned by this one and centred over it. Its height fits the content
        // and its width is fixed.
        var dialog = new Window
        {
            Title = title,
            Width = 420,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this,
            ResizeMode = ResizeMode.NoResize,
            FontFamily = new FontFamily("Segoe UI"),
        };

        var stack = new StackPanel { Margin = new Thickness(20) };
        stack.Children.Add(new TextBlock
        {
            Text = message,
            Margin = new Thickness(0, 0, 0, 8),
        });

        var input = new TextBox
        {
            Text = initialValue,
            Margin = new Thickness(0, 0, 0, 16),
        };
        stack.Children.Add(input);

        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        var cancel = new Button
        {
            Content = "Cancel",
            Margin = new Thickness(0, 0, 8, 0),
            Padding = new Thickness(16, 6, 16, 6),
        };
        var add = new Button
        {
            Content = "Add",
            Style = (Style)FindResource("SendButtonStyle"),
            Padding = new Thickness(16, 6, 16, 6),
        };
        buttonRow.Children.Add(cancel);
        buttonRow.Children.Add(add);
        stack.Children.Add(buttonRow);

        dialog.Content = stack;
        // Setting DialogResult on the modal window closes it and makes ShowDialog return that
        // value.
        cancel.Click += (_, _) => { dialog.DialogResult = false; };
        add.Click += (_, _) => { dialog.DialogResult = true; };
        dialog.Loaded += (_, _) => input.Focus();

        // Returns the text as typed, without trimming, so callers trim it. Cancel, or closing the
        // window, returns null.
        return dialog.ShowDialog() == true ? input.Text : null;
    }

    /// <summary>
    /// Add Document Name dialog: includes a Document Category picker seeded
    /// with the form's currently loaded categories. Returns null if cancelled.
    /// </summary>
    private (string Name, string Category)? PromptDocumentName(string initialName, string initialCategory)
    {
        var dialog = new Window
        {
            Title = "Add Document Name",
            Width = 430,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this,
            ResizeMode = ResizeMode.NoResize,
            FontFamily = new FontFamily("Segoe UI"),
        };

        var stack = new StackPanel { Margin = new Thickness(20, 18, 20, 18) };

        stack.Children.Add(new TextBlock
        {
            Text = "Document Name",
            Margin = new Thickness(0, 0, 0, 4),
            FontWeight = FontWeights.SemiBold,
        });
        var nameField = new TextBox
        {
            Text = initialName,
            Margin = new Thickness(0, 0, 0, 12),
        };
        stack.Children.Add(nameField);

        stack.Children.Add(new TextBlock
        {
            Text = "Document Category",
            Margin = new Thickness(0, 0, 0, 4),
            FontWeight = FontWeights.SemiBold,
        });
        var categoryField = new SearchableComboBox
        {
            Margin = new Thickness(0, 0, 0, 16),
        };
        // The picker starts with the form's current category options and has the given category
        // preselected.
        categoryField.SetOptions(DocCategoryField.Options, initialCategory);
        stack.Children.Add(categoryField);

        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        var cancel = new Button
        {
            Content = "Cancel",
            Margin = new Thickness(0, 0, 8, 0),
            Padding = new Thickness(16, 6, 16, 6),
        };
        var add = new Button
        {
            Content = "Add",
            Style = (Style)FindResource("SendButtonStyle"),
            Padding = new Thickness(16, 6, 16, 6),
        };
        buttonRow.Children.Add(cancel);
        buttonRow.Children.Add(add);
        stack.Children.Add(buttonRow);

        dialog.Content = stack;
        cancel.Click += (_, _) => { dialog.DialogResult = false; };
        add.Click += (_, _) => { dialog.DialogResult = true; };
        dialog.Loaded += (_, _) => nameField.Focus();

        // Closing or cancelling the dialog returns null without any warning.
        if (dialog.ShowDialog() != true)
        {
            return null;
        }

        var resultName = nameField.Text.Trim();
        var resultCategory = categoryField.GetSelectedLabel();
        // The dialog is already closed when these checks run, so a missing value shows a warning
        // and returns null; the user has to open the dialog again.
        if (resultName.Length == 0)
        {
            MessageBox.Show("Document Name is required.", "Missing Document Name",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }
        if (resultCategory.Length == 0)
        {
            MessageBox.Show("Document Category is required.", "Missing Document Category",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }

        // The chosen category is written back to the form before the create call runs.
        DocCategoryField.Text = resultCategory;
        return (resultName, resultCategory);
    }

    /// <summary>
    /// Checks the form in order and returns the first problem's message, or null when the form can
    /// be sent. Required fields are checked first for text. After that, the customer must match a
    /// suggestion, and project and task are optional but must match a suggestion if anything is
    /// typed in them.
    /// </summary>
    private string? Validate()
    {
        if (DocNameField.Text.Trim().Length == 0) return "Document Name is required.";
        if (DocCategoryField.Text.Trim().Length == 0) return "Document Category is required.";
        if (CustomerField.Text.Trim().Length == 0) return "Customer is required.";
        if (YearField.Text.Trim().Length == 0) return "Financial Year is required.";

        if (CustomerField.GetSelectedData() is null)
            return "Please select a valid Customer from suggestions.";
        if (ProjectField.Text.Trim().Length > 0 && ProjectField.GetSelectedData() is null)
            return "Please select a valid Project from suggestions.";
        if (TaskField.Text.Trim().Length > 0 && TaskField.GetSelectedData() is null)
            return "Please select a valid Task from suggestions.";
        return null;
    }

    private async Task DoSendAsync()
    {
        var err = Validate();
        if (err != null)
        {
            MessageBox.Show(err, "Missing fields", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Sends the customer record's name field, falling back to the typed text if that field is
        // empty.
        var customer = CustomerField.GetSelectedData() is JsonElement cd
            ? FirstNonEmpty(cd.GetStringOrEmpty("name"), CustomerField.Text.Trim())
            : CustomerField.Text.Trim();
        // Project, task, team member and status each send their record's name field, or an empty
        // string when nothing is selected.
        var project = ProjectField.GetSelectedData() is JsonElement pd ? pd.GetStringOrEmpty("name") : "";
        var task = TaskField.GetSelectedData() is JsonElement td ? td.GetStringOrEmpty("name") : "";
        var teamMember = TeamMemberField.GetSelectedData() is JsonElement tmd ? tmd.GetStringOrEmpty("name") : "";
        var status = DocumentStatusField.GetSelectedData() is JsonElement sd ? sd.GetStringOrEmpty("name") : "";
        var documentName = DocNameField.GetSelectedLabel();

        // Disables Send until the request finishes, so one click cannot start two uploads.
        SendButton.IsEnabled = false;
        SendButton.Content = "Sending...";
        ProgressIndicator.Visibility = Visibility.Visible;
        StatusLabel.Foreground = MutedBrush;
        StatusLabel.Text = "Uploading and archiving...";

        try
        {
            var result = await ArchiveService.CreateDocumentArchiveAsync(
                document_name: documentName,
                document_category: DocCategoryField.GetSelectedLabel(),
                filePath: _file,
                project: project,
                customer: customer,
                task: task,
                year: YearField.GetSelectedLabel(),
                team_member: teamMember,
                document_status: status);

            // The success message includes the value from ExtractUdin when it is non-empty, and a
            // generic message otherwise.
            var udin = ArchiveService.ExtractUdin(result);
            var successMessage = udin.Length > 0
                ? "Saved with UDIN " + udin + " for Document Name : " + documentName
                : "Document saved to WhatsForm archive successfully.";

            // The send button is restored on both success and failure. On success the window then
            // closes with DialogResult true.
            ProgressIndicator.Visibility = Visibility.Collapsed;
            SendButton.IsEnabled = true;
            SendButton.Content = "Send & Archive";
            StatusLabel.Text = "";
            MessageBox.Show(successMessage, "Sent", MessageBoxButton.OK, MessageBoxImage.Information);
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            // On failure the window stays open with everything the user entered, so they can try
            // again.
            ProgressIndicator.Visibility = Visibility.Collapsed;
            SendButton.IsEnabled = true;
            SendButton.Content = "Send & Archive";
            StatusLabel.Text = "";
            MessageBox.Show("Failed to send:\n\n" + ex.Message,
                "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Signs out through AuthService, sets LoggedOut and closes with DialogResult true.
    /// </summary>
    private void DoLogout()
    {
        AuthService.Logout();
        LoggedOut = true;
        DialogResult = true;
        Close();
    }
}

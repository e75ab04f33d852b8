/*
 * Runs a chat page that sends user messages to AiGenerationService, shows the replies as bubbles
 * and stores each exchange locally through AiHistoryRepository, with a background cloud push. A
 * second path drafts a document. Dialogs pick a document type, a case and extra instructions. The
 * case details, clients, notes, deadlines and text from the case's files are then assembled into
 * one prompt. File text comes from plain text, RTF, PDF, DOCX, or OCR for images, and encrypted
 * files are decrypted first. A finished draft can be saved as a prototype with client data swapped
 * for tags, or exported as RTF, DOC, PDF or DOCX. The _messages list mirrors the bubbles, _history
 * holds the turns replayed to the model, and _currentConversationId ties both to the stored
 * conversation that the history sidebar lists, reloads or deletes.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.Linq;
using alteNor.Data;
using alteNor.Helpers;
using alteNor.Localization;
using alteNor.Models;
using Windows.System;

namespace alteNor.Views;

public sealed partial class AiAssistantPage : Page
{
    /// <summary>
    /// Shortcut to the shared localized string set used for labels, notes and prompt fragments on
    /// this page.
    /// </summary>
    private static AppStrings S => AppStrings.Instance;

    /// <summary>
    /// Source for the request in flight. Each send cancels the previous source and creates a new
    /// one with a timeout, and NewChat_Click and LoadConversationAsync also cancel it.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Messages in display order, one per bubble added through AddMessageBubble. Topic-refusal
    /// replies are added too, but red system notes are not.
    /// </summary>
    private readonly List<ChatMessage> _messages = new();
    /// <summary>
    /// Turns replayed to the model on the next send. SendMessageAsync seeds a system message when
    /// the list is empty. After a draft it is replaced by the full draft prompt and reply, so
    /// follow-ups refine that document.
    /// </summary>
    private readonly List<AiChatService.MessagePayload> _history = new();
    /// <summary>
    /// True while a request runs. SendMessageAsync and LoadConversationAsync return early while it
    /// is set, and both send paths clear it in their finally blocks.
    /// </summary>
    private bool _isSending = false;
    private DispatcherTimer? _thinkingAnimationTimer;
    /// <summary>
    /// Index of the highlighted dot, cycling 0, 1, 2.
    /// </summary>
    private int _thinkingAnimationStep = 0;
    /// <summary>
    /// Created by InitReposAsync, which the constructor starts without awaiting, so these stay null
    /// until it completes. Every other method that uses them checks for null first.
    /// </summary>
    private CasesRepository? _casesRepo;
    private ClientsRepository? _clientsRepo;
    private PrototypesRepository? _prototypesRepo;
    private AiHistoryRepository? _aiRepo;
    /// <summary>
    /// The text that the save and download buttons act on. It is set after a successful draft and
    /// after each non-empty reply in draft mode.
    /// </summary>
    private string? _lastGeneratedDocument;
    /// <summary>
    /// Case, clients and requested type behind the current draft. The clients let
    /// SaveAsSampleClickAsync replace personal data with tags, and case plus type name the output.
    /// After a reload from history, only case and clients can be recovered and the type stays null.
    /// </summary>
    private Case? _lastDraftCase;
    private List<Client>? _lastDraftClients;
    private string? _lastDraftDocType;
    /// <summary>
    /// Kept so a newer draft reply can remove the old pair of buttons before adding a fresh one.
    /// </summary>
    private StackPanel? _draftActionPanel;
    /// <summary>
    /// Set after a draft, or when a reloaded conversation's mode is draft or draft_conversation. It
    /// lengthens the send timeout, stores new conversations as draft_conversation and makes each
    /// reply the new document.
    /// </summary>
    private bool _isDraftMode = false;
    /// <summary>
    /// Fallback name for saved or downloaded documents when no draft case and type are known.
    /// </summary>
    private string? _lastConversationTitle;
    // Persistent storage: UID της τρέχουσας αποθηκευμένης συνομιλίας.
    // Αν null, η επόμενη πρώτη ανταλλαγή θα δημιουργήσει νέα γραμμή ai_conversations.
    private string? _currentConversationId;


    /// <summary>
    /// ApplyLanguage and InitializeThinkingAnimation touch named XAML elements, so they must come
    /// after InitializeComponent. InitReposAsync is started but not awaited, so the page appears
    /// before the database is ready.
    /// </summary>
    public AiAssistantPage()
    {
        InitializeComponent();
        ApplyLanguage();
        InitializeThinkingAnimation();
        Unloaded += AiAssistantPage_Unloaded;
        InitReposAsync();
    }

    /// <summary>
    /// Stops the typing-dots timer when the page is unloaded. Only ShowTypingIndicator starts it
    /// again.
    /// </summary>
    private void AiAssistantPage_Unloaded(object sender, RoutedEventArgs e)
    {
        _thinkingAnimationTimer?.Stop();
    }

    /// <summary>
    /// Opens four repositories on one database file and initializes each in turn. The history
    /// repository is handed to AiChatService only after its InitializeAsync has completed.
    /// </summary>
    private async Task InitReposAsync()
    {
        string dbPath = UserDatabase.GetPath();
        _casesRepo = new CasesRepository(dbPath);
        await _casesRepo.InitializeAsync();
        _clientsRepo = new ClientsRepository(dbPath);
        await _clientsRepo.InitializeAsync();
        _prototypesRepo = new PrototypesRepository(dbPath);
        await _prototypesRepo.InitializeAsync();
        _aiRepo = new AiHistoryRepository(dbPath);
        await _aiRepo.InitializeAsync();

        AiChatService.Configure(_aiRepo);
    }

    /// <summary>
    /// Επιστρέφει το UID της τρέχουσας συνομιλίας. Αν δεν υπάρχει, δημιουργεί
    /// νέα γραμμή ai_conversations τοπικά (encrypted title) με βάση το πρώτο
    /// μήνυμα του χρήστη.
    /// </summary>
    private async Task<string> EnsureConversationAsync(string mode, string firstUserContent)
    {
        // Without a repository nothing is stored. The current id is reused, or a fresh GUID is
        // returned without being kept in _currentConversationId, so each such call yields a
        // different id.
        if (_aiRepo == null)
            return _currentConversationId ?? Guid.NewGuid().ToString("D");

        // An id that no longer matches a stored row falls through, and a new conversation is
        // created in its place.
        if (!string.IsNullOrWhiteSpace(_currentConversationId))
        {
            var existing = await _aiRepo.GetConversationByUidAsync(_currentConversationId);
            if (existing != null)
                return existing.Uid;
        }

        var enc = new AiAssistantHistoryEncryptionService(App.EncryptionKeyService);
        // The title is the first user content, trimmed, and cut to 80 characters plus an ellipsis:
        // a 120-character prompt gives an 81-character title. It is kept plain in Title and also
        // encrypted when a key is available, otherwise EncryptedTitle stays null.
        var title = (firstUserContent ?? "").Trim();
        if (title.Length > 80) title = title[..80] + "…";

        var conv = new AiConversation
        {
            Uid = Guid.NewGuid().ToString("D"),
            Title = title,
            EncryptedTitle = enc.CanEncrypt() ? enc.Encrypt(title) : null,
            Mode = mode
        };
        // The id is remembered only after the insert returns. A failing insert therefore throws
        // before _currentConversationId changes, into the caller's catch blocks.
        await _aiRepo.InsertConversationAsync(conv);
        _currentConversationId = conv.Uid;
        _lastConversationTitle = title;

        // Fire-and-forget push νέας γραμμής στο cloud· δεν χρειάζεται
        // να περιμένουμε για να συνεχίσει το UI του chat.
        _ = Task.Run(async () =>
        {
            // Sync errors are swallowed because the local row already exists and the chat does not
            // wait on the push.
            try { await AiConversationsSyncService.SyncNowAsync(_aiRepo); }
            catch (Exception) { }
        });

        return conv.Uid;
    }

    private async Task PersistMessageAsync(
        string conversationUid,
        string role,
        string content,
        string? model = null,
        int? tokensInput = null,
        int? tokensOutput = null)
    {
        // Does nothing when the repository is not ready or no conversation id is given. Content is
        // stored plain and, when encryption is available, also encrypted. Callers pass model and
        // token counts only for assistant replies.
        if (_aiRepo == null || string.IsNullOrWhiteSpace(conversationUid)) return;

        var enc = new AiAssistantHistoryEncryptionService(App.EncryptionKeyService);
        var msg = new AiMessage
        {
            Uid = Guid.NewGuid().ToString("D"),
            ConversationUid = conversationUid,
            Role = role,
            Content = content ?? "",
            EncryptedContent = enc.CanEncrypt() ? enc.Encrypt(content ?? "") : null,
            Model = model,
            TokensInput = tokensInput,
            TokensOutput = tokensOutput
        };
        await _aiRepo.InsertMessageAsync(msg);

        // Fire-and-forget push των μηνυμάτων στο cloud.
        _ = Task.Run(async () =>
        {
            try
            {
                // Conversations are pushed before messages, so a new conversation's row goes out
                // ahead of the messages carrying its uid. Any failure is swallowed, since the
                // messages are already stored locally.
                await AiConversationsSyncService.SyncNowAsync(_aiRepo);
                await AiMessagesSyncService.SyncNowAsync(_aiRepo);
            }
            catch (Exception) { }
        });
    }

    /// <summary>
    /// Fills the page's static labels and placeholders from the current language's strings. It is
    /// called once, from the constructor.
    /// </summary>
    private void ApplyLanguage()
    {
        AiTitle.Text = S.MenuAiAssistant;
        AiSubtitle.Text = S.AiSubtitle;
        TextNewChat.Text = S.AiNewChat;
        TextHistory.Text = S.AiHistory;
        HistoryTitle.Text = S.AiHistory;
        WelcomeTitle.Text = S.AiWelcomeTitle;
        WelcomeSubtitle.Text = S.AiWelcomeSubtitle;
        MessageInput.PlaceholderText = S.AiInputPlaceholder;
        TypingText.Text = S.AiThinking;
        Sug2.Text = S.AiSugDraft;
    }
    /// <summary>
    /// Each dot gets its own TranslateTransform so the tick handler can lift it. The 180 ms timer
    /// is created stopped and only runs between ShowTypingIndicator and HideTypingIndicator.
    /// </summary>
    private void InitializeThinkingAnimation()
    {
        var dots = GetThinkingDots();
        foreach (var dot in dots)
            dot.RenderTransform = new Microsoft.UI.Xaml.Media.TranslateTransform();

        _thinkingAnimationTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
        _thinkingAnimationTimer.Tick += ThinkingAnimationTimer_Tick;

        ResetThinkingAnimation();
    }

    /// <summary>
    /// Looks the three dots up by name on each call, in display order, so index 0 is the first dot.
    /// </summary>
    private Microsoft.UI.Xaml.Shapes.Ellipse[] GetThinkingDots()
    {
        return new[]
        {
            (Microsoft.UI.Xaml.Shapes.Ellipse)FindName("ThinkingDot1"),
            (Microsoft.UI.Xaml.Shapes.Ellipse)FindName("ThinkingDot2"),
            (Microsoft.UI.Xaml.Shapes.Ellipse)FindName("ThinkingDot3")
        };
    }

    /// <summary>
    /// Rotates a highlight across the dots. Offset 0 is fully opaque and raised 3 pixels, offset 1
    /// is at 0.55 and offset 2 at 0.25. At step 1, dot 1 gets offset 0, dot 2 gets 1 and dot 0 gets
    /// (0-1+3)%3 = 2, so the bright dot moves one place per tick and wraps after three.
    /// </summary>
    private void ThinkingAnimationTimer_Tick(object? sender, object e)
    {
        var dots = GetThinkingDots();
        for (int i = 0; i < dots.Length; i++)
        {
            // Adding dots.Length before the modulo keeps the offset non-negative when i is smaller
            // than the step.
            int offset = (i - _thinkingAnimationStep + dots.Length) % dots.Length;
            dots[i].Opacity = offset == 0 ? 1.0 : offset == 1 ? 0.55 : 0.25;

            if (dots[i].RenderTransform is Microsoft.UI.Xaml.Media.TranslateTransform translate)
                translate.Y = offset == 0 ? -3 : 0;
        }

        _thinkingAnimationStep = (_thinkingAnimationStep + 1) % dots.Length;
    }

    /// <summary>
    /// Returns the dots to a flat, fading 0.6/0.4/0.2 look and restarts the cycle at step 0, so the
    /// next show begins with the first dot.
    /// </summary>
    private void ResetThinkingAnimation()
    {
        double[] initialOpacity = { 0.6, 0.4, 0.2 };
        var dots = GetThinkingDots();

        for (int i = 0; i < dots.Length; i++)
        {
            dots[i].Opacity = initialOpacity[i];
            if (dots[i].RenderTransform is Microsoft.UI.Xaml.Media.TranslateTransform translate)
                translate.Y = 0;
        }

        _thinkingAnimationStep = 0;
    }

    private void ShowTypingIndicator()
    {
        // The reset runs before the timer starts, so the first tick always begins from step 0.
        ResetThinkingAnimation();
        TypingIndicator.Visibility = Visibility.Visible;
        _thinkingAnimationTimer?.Start();
    }

    private void HideTypingIndicator()
    {
        // The timer is stopped before the reset, so no later tick overwrites the reset state. Both
        // send methods call this on success and on each error path.
        _thinkingAnimationTimer?.Stop();
        ResetThinkingAnimation();
        TypingIndicator.Visibility = Visibility.Collapsed;
    }

    private async void Suggestion_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn) return;
        var category = (btn.Tag?.ToString() ?? "");

        // Only the draft_document tag opens the drafting flow. Other tags go through the prompt
        // mapping below and are sent as ordinary messages when the mapping yields text.
        if (category == "draft_document")
        {
            await HandleDraftDocumentAsync();
            return;
        }

        string prompt = category switch
        {
            _ => "",
        };
        if (string.IsNullOrWhiteSpace(prompt)) return;

        MessageInput.Text = prompt;
        SendMessageAsync();
    }

    /// <summary>
    /// Walks the user through three dialogs: document type, case, and extra instructions. Any of
    /// them can cancel the flow. It then gathers the case's full context into one prompt, sends it
    /// and, on a non-empty reply, switches the page into draft mode. A blank type, an empty case
    /// list, no selection or a case that no longer loads ends the flow before anything is sent.
    /// </summary>
    private async Task HandleDraftDocumentAsync()
    {
        if (_casesRepo == null || _clientsRepo == null) return;

        var dlg = new ContentDialog
        {
            Title = S.AiDocTypeTitle,
            PrimaryButtonText = S.OK,
            CloseButtonText = S.Cancel,
            DefaultButton = ContentDialogButton.Primary,
            Content = new TextBox
            {
                PlaceholderText = S.AiDocTypePlaceholder,
                AcceptsReturn = false
            }
        };
        // A ContentDialog in WinUI needs the page's XamlRoot to know which window to open in.
        dlg.XamlRoot = this.XamlRoot;
        var result = await dlg.ShowAsync();
        if (result != ContentDialogResult.Primary) return;

        var docType = (dlg.Content as TextBox)?.Text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(docType)) return;

        var allCases = await _casesRepo.SearchAsync();
        // With no cases at all, only an info dialog is shown and the flow ends.
        if (allCases.Count == 0)
        {
            var infoDlg = new ContentDialog
            {
                Title = S.AiDraftDocTitle,
                Content = S.AiNoCasesFound,
                CloseButtonText = S.OK,
                XamlRoot = this.XamlRoot
            };
            await infoDlg.ShowAsync();
            return;
        }

        var searchBox = new TextBox
        {
            PlaceholderText = $"{S.Search}...",
            Margin = new Microsoft.UI.Xaml.Thickness(0, 0, 0, 12)
        };

        // At most five cases are listed at a time. Further cases are reached by typing in the
        // search box.
        var listView = new ListView
        {
            SelectionMode = ListViewSelectionMode.Single,
            MaxHeight = 280,
            ItemsSource = allCases.Take(5).ToList(),
            ItemTemplate = (Microsoft.UI.Xaml.DataTemplate)Microsoft.UI.Xaml.Markup.XamlReader.Load(
                """
                <DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation">
                    <StackPanel Spacing="2" Padding="4">
                        <TextBlock Text="{Binding Title}" FontWeight="SemiBold"/>
                        <TextBlock Text="{Binding ClientNames}" Opacity="0.7" FontSize="12"/>
                    </StackPanel>
                </DataTemplate>
                """)
        };

        var stack = new StackPanel { Width = 350 };
        stack.Children.Add(searchBox);
        stack.Children.Add(listView);

        var pickerDlg = new ContentDialog
        {
            Title = S.AiSelectCaseTitle,
            PrimaryButtonText = S.OK,
            CloseButtonText = S.Cancel,
            DefaultButton = ContentDialogButton.Primary,
            IsPrimaryButtonEnabled = false,
            Content = stack,
            XamlRoot = this.XamlRoot
        };

        // Filters by case title or client names using a case-insensitive substring match, still
        // capped at five. The query "lease" matches a title "Lease Renewal". Each change clears
        // the selection and disables OK, since the selected case may no longer be listed.
        searchBox.TextChanged += (_, __) =>
        {
            var query = (searchBox.Text ?? "").Trim().ToLowerInvariant();
            var filtered = string.IsNullOrEmpty(query)
                ? allCases.Take(5).ToList()
                : allCases.Where(c =>
                    (c.Title?.ToLowerInvariant().Contains(query) ?? false) ||
                    (c.ClientNames?.ToLowerInvariant().Contains(query) ?? false))
                .Take(5).ToList();
            listView.ItemsSource = filtered;
            listView.SelectedItem = null;
            pickerDlg.IsPrimaryButtonEnabled = false;
        };

        // OK is enabled only while a case is selected, which the type check on SelectedItem below
        // relies on.
        listView.SelectionChanged += (_, __) =>
            pickerDlg.IsPrimaryButtonEnabled = listView.SelectedItem != null;

        result = await pickerDlg.ShowAsync();
        if (result != ContentDialogResult.Primary) return;

        if (listView.SelectedItem is not Case selectedCase) return;

        // Extra instructions are collected after case selection and passed as a separate field.
        var extraBox = new TextBox
        {
            PlaceholderText = S.AiExtraInstructionsPlaceholder,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 80,
            MaxHeight = 200
        };
        var extraDlg = new ContentDialog
        {
            Title = S.AiExtraInstructionsTitle,
            PrimaryButtonText = S.OK,
            CloseButtonText = S.Cancel,
            DefaultButton = ContentDialogButton.Primary,
            Content = extraBox,
            XamlRoot = this.XamlRoot
        };
        // Only Cancel aborts here. OK with an empty box continues with no extra instructions.
        if (await extraDlg.ShowAsync() == ContentDialogResult.None) return;
        var extraInstructions = extraBox.Text?.Trim() ?? "";

        // The full case is reloaded by id. If it no longer exists, the flow stops without a
        // message.
        var caseDetail = await _casesRepo.GetByIdAsync(selectedCase.Id);
        if (caseDetail == null) return;

        // Client ids that no longer resolve are skipped, so clients can be shorter than the id
        // list.
        var caseClientIds = await _casesRepo.GetClientIdsAsync(selectedCase.Id);
        var clients = new List<Client>();
        foreach (var cid in caseClientIds)
        {
            var c = await _clientsRepo.GetByIdAsync(cid);
            if (c != null) clients.Add(c);
        }

        var files = await _casesRepo.GetFilesAsync(selectedCase.Id);
        var caseNotes = await _casesRepo.GetNotesAsync(selectedCase.Id);
        var caseDeadlines = await _casesRepo.GetDeadlinesAsync(selectedCase.Id);

        // Files are read one after another. A file whose text cannot be extracted keeps a null
        // entry, so the prompt can still list it as unreadable.
        var fileContents = new List<(string FileName, string? Text)>();
        foreach (var f in files)
        {
            var text = await TryReadCaseFileTextAsync(f);
            fileContents.Add((f.DisplayFileName, text));
        }

        // Builds the prompt in a fixed order: the intro with the document type, case title and
        // description, clients, notes, deadlines, file contents and extra instructions. The output
        // and exact-data instructions come last. A section with no entries is left out entirely.
        var prompt = new System.Text.StringBuilder();
        prompt.AppendLine(string.Format(S.AiDraftPromptIntro, docType));
        prompt.AppendLine();
        prompt.AppendLine($"**{S.Case}:** {caseDetail.Title}");
        prompt.AppendLine($"**{S.Description}:** {caseDetail.Description}");
        prompt.AppendLine();

        if (clients.Count > 0)
        {
            prompt.AppendLine($"**{S.ClientsLabel}:**");
            foreach (var c in clients)
            {
                // Core contact lines are written even when their fields are empty. VAT number and
                // father's first name appear only when filled.
                prompt.AppendLine($"- {S.LastName}: {c.LastName}, {S.FirstName}: {c.FirstName}");
                prompt.AppendLine($"  {S.PhoneNumber}: {c.PhoneNumber}, Email: {c.Email}");
                prompt.AppendLine($"  {S.City}: {c.City}, {S.StreetAddress}: {c.StreetAddress}, {S.PostalCode}: {c.PostalCode}");
                if (!string.IsNullOrWhiteSpace(c.VatNumber))
                    prompt.AppendLine($"  {S.VATNumber}: {c.VatNumber}");
                if (!string.IsNullOrWhiteSpace(c.FatherFirstName))
                    prompt.AppendLine($"  {S.FatherFirstName}: {c.FatherFirstName}");
            }
            prompt.AppendLine();
        }

        if (caseNotes.Count > 0)
        {
            prompt.AppendLine($"**{S.Notes}:**");
            foreach (var n in caseNotes)
                prompt.AppendLine($"- [{Helpers.GreekTime.ToDateTime(n.NoteDate):dd/MM/yyyy}] {n.Text}");
            prompt.AppendLine();
        }

        if (caseDeadlines.Count > 0)
        {
            prompt.AppendLine($"**{S.Deadlines}:**");
            foreach (var d in caseDeadlines)
                prompt.AppendLine($"- [{Helpers.GreekTime.ToDateTime(d.DueAt):dd/MM/yyyy}] {d.Purpose}");
            prompt.AppendLine();
        }

        if (fileContents.Count > 0)
        {
            prompt.AppendLine($"**{S.AiFileContents}:**");
            foreach (var (fileName, fileText) in fileContents)
            {
                if (!string.IsNullOrWhiteSpace(fileText))
                {
                    prompt.AppendLine($"--- {fileName} ---");
                    prompt.AppendLine(fileText);
                    prompt.AppendLine();
                }
                else
                {
                    // For an unreadable file, the extension without its dot fills the localized
                    // note, so "contract.xlsx" passes "xlsx".
                    var ext = Path.GetExtension(fileName).TrimStart('.');
                    prompt.AppendLine($"- {fileName} {string.Format(S.AiFileUnreadable, ext)}");
                }
            }
            prompt.AppendLine();
        }

        if (!string.IsNullOrWhiteSpace(extraInstructions))
        {
            prompt.AppendLine($"**{S.AiExtraInstructionsTitle}:**");
            prompt.AppendLine(extraInstructions);
            prompt.AppendLine();
        }

        prompt.AppendLine(S.AiDraftOutputInstruction);
        prompt.AppendLine(S.AiDraftExactDataInstruction);

        var promptText = prompt.ToString();

        // From here the page is busy, so SendMessageAsync and LoadConversationAsync refuse to run
        // until the finally below clears the flag.
        _isSending = true;
        BtnSend.IsEnabled = false;
        WelcomePanel.Visibility = Visibility.Collapsed;

        // The chat shows and stores a short summary of the request, not the full prompt with
        // client and file data.
        var displayMsg = $"{S.AiDraftDocTitle}: {docType}\n{S.Case}: {caseDetail.Title}";
        if (!string.IsNullOrWhiteSpace(extraInstructions))
            displayMsg += $"\n{S.AiExtraInstructionsTitle}: {extraInstructions}";

        var userMsg = new ChatMessage { Role = "user", Content = displayMsg };
        _messages.Add(userMsg);
        AddMessageBubble(userMsg);

        MessageInput.Text = "";
        ScrollToBottom();
        ShowTypingIndicator();

        string reply = "";

        // Errors are told apart by text inside the HttpRequestException message, tested in order:
        // topic restriction, auth failure, quota, then rate limit (matching "Rate limit", "429" or
        // "Too Many Requests"). Anything else shows the raw message. A timeout arrives as
        // OperationCanceledException. Every catch returns, so the draft state below is set only
        // after success.
        try
        {
            _cts?.Cancel();
            // Drafts get 180 seconds, more than the 90 or 120 seconds of ordinary sends.
            _cts = new CancellationTokenSource(TimeSpan.FromSeconds(180));

            // The system prompt is the localized intro plus any extra instructions, and
            // EnsureConversationAsync also uses it as the conversation title. The bulky case
            // context travels separately as promptText.
            var sysPrompt = string.Format(S.AiDraftPromptIntro, docType);
            if (!string.IsNullOrWhiteSpace(extraInstructions))
                sysPrompt += "\n\n" + extraInstructions;

            var convUid = await EnsureConversationAsync("draft", sysPrompt);
            var genResult = await AiGenerationService.GenerateAsync(sysPrompt, null, promptText, _cts.Token);
            reply = genResult.Document;

            // Both messages are stored only after generation succeeds, so a failed draft leaves at
            // most a conversation row with no messages.
            await PersistMessageAsync(convUid, "user", displayMsg);
            await PersistMessageAsync(convUid, "assistant", reply, genResult.Model, genResult.TokensInput, genResult.TokensOutput);

            HideTypingIndicator();

            var assistantMsg = new ChatMessage { Role = "assistant", Content = reply };
            _messages.Add(assistantMsg);
            AddMessageBubble(assistantMsg);
            ScrollToBottom();
        }
        catch (OperationCanceledException) { HideTypingIndicator(); AddSystemNote(S.AiTimeout); return; }
        catch (HttpRequestException ex) when (ex.Message.Contains("TOPIC_RESTRICTED", StringComparison.Ordinal))
        {
            // A topic refusal appears as an assistant bubble rather than a red note. In this path
            // it is neither stored nor added to _history.
            HideTypingIndicator();
            var restrictedMsg = new ChatMessage { Role = "assistant", Content = S.AiTopicRestricted };
            _messages.Add(restrictedMsg);
            AddMessageBubble(restrictedMsg);
            return;
        }
        catch (HttpRequestException ex) when (ex.Message.Contains("AUTH_FAILED", StringComparison.Ordinal))
        { HideTypingIndicator(); AddSystemNote(S.AiAuthFailed); return; }
        catch (HttpRequestException ex) when (ex.Message.Contains("INSUFFICIENT_QUOTA", StringComparison.Ordinal) || ex.Message.Contains("insufficient_quota", StringComparison.OrdinalIgnoreCase))
        { HideTypingIndicator(); AddSystemNote(S.AiNoQuota); return; }
        catch (HttpRequestException ex) when (ex.Message.Contains("Rate limit", StringComparison.OrdinalIgnoreCase) || ex.Message.Contains("429", StringComparison.Ordinal) || ex.Message.Contains("Too Many Requests", StringComparison.OrdinalIgnoreCase))
        { HideTypingIndicator(); AddSystemNote(S.AiRateLimit); return; }
        catch (Exception ex) { HideTypingIndicator(); AddSystemNote($"{S.Error}: {ex.Message}"); return; }
        finally
        {
            // This runs on every exit from the try, including the catches' returns, so the send
            // button always comes back on.
            _isSending = false;
            BtnSend.IsEnabled = true;
            ScrollToBottom();
        }

        // Draft state is set only for a non-empty reply. _history is replaced by the full prompt
        // and reply with no system message. Because the list is then non-empty, SendMessageAsync
        // will not add a system message, and follow-up messages refine this draft.
        if (!string.IsNullOrWhiteSpace(reply))
        {
            _lastGeneratedDocument = reply;
            _lastDraftCase = caseDetail;
            _lastDraftClients = clients;
            _lastDraftDocType = docType;
            _isDraftMode = true;
            _history.Clear();
            _history.Add(new AiChatService.MessagePayload { Role = "user", Content = promptText });
            _history.Add(new AiChatService.MessagePayload { Role = "assistant", Content = reply });
            ShowDraftActionButtons();
        }
    }
    /// <summary>
    /// Keeps a single pair of action buttons. The previous panel is removed before a new one is
    /// appended at the bottom of the chat, so the buttons sit below the latest draft reply.
    /// </summary>
    private void ShowDraftActionButtons()
    {
        if (_draftActionPanel != null && ChatPanel.Children.Contains(_draftActionPanel))
            ChatPanel.Children.Remove(_draftActionPanel);

        _draftActionPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Microsoft.UI.Xaml.Thickness(0, 4, 0, 4)
        };

        var saveBg = Microsoft.UI.ColorHelper.FromArgb(255, 0, 71, 171);
        var saveBgHover = Microsoft.UI.ColorHelper.FromArgb(255, 0, 62, 148);

        var saveBtn = new Button
        {
            Padding = new Microsoft.UI.Xaml.Thickness(14, 8, 14, 8),
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(10),
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(saveBg),
            BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(saveBg),
            BorderThickness = new Microsoft.UI.Xaml.Thickness(1),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children =
                {
                    new FontIcon { Glyph = "\uE74E", FontSize = 14, Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Colors.White) },
                    new TextBlock { Text = S.AiSaveAsSampleBtn, FontSize = 13, Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Colors.White) }
                }
            }
        };
        // Hover colours are swapped by hand through pointer events, with a new brush each time.
        saveBtn.PointerEntered += (s, _) => ((Button)s).Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(saveBgHover);
        saveBtn.PointerExited += (s, _) => ((Button)s).Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(saveBg);
        // Saving stores a prototype with client data replaced by tags.
        saveBtn.Click += async (_, __) => await SaveAsSampleClickAsync();

        var downloadBg = Colors.White;
        var downloadBgHover = Microsoft.UI.ColorHelper.FromArgb(255, 245, 245, 245);
        var textPrimary = Microsoft.UI.ColorHelper.FromArgb(255, 65, 70, 81);
        var textSecondary = Microsoft.UI.ColorHelper.FromArgb(255, 164, 167, 174);

        var downloadBtn = new Button
        {
            Padding = new Microsoft.UI.Xaml.Thickness(14, 8, 14, 8),
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(10),
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(downloadBg),
            BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(textSecondary),
            BorderThickness = new Microsoft.UI.Xaml.Thickness(1.5),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children =
                {
                    new FontIcon { Glyph = "\uE896", FontSize = 14, Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(textPrimary) },
                    new TextBlock { Text = S.AiDownloadDocBtn, FontSize = 13, Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(textPrimary) }
                }
            }
        };
        downloadBtn.PointerEntered += (s, _) => ((Button)s).Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(downloadBgHover);
        downloadBtn.PointerExited += (s, _) => ((Button)s).Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(downloadBg);
        // Downloading exports the document as generated, with real client data left in place.
        downloadBtn.Click += async (_, __) => await DownloadDocumentClickAsync();

        _draftActionPanel.Children.Add(saveBtn);
        _draftActionPanel.Children.Add(downloadBtn);

        ChatPanel.Children.Add(_draftActionPanel);
        ScrollToBottom();
    }

    /// <summary>
    /// Turns a generated document back into a reusable template by replacing each client's values
    /// with the tag keys from PrototypeTags.BuildMap. Matching ignores accents and letter case.
    /// Clients are handled in list order. For each client, all plain values are replaced first,
    /// then the declined forms of the name fields.
    /// </summary>
    private string ReplaceClientDataWithTags(string text, List<Client> clients)
    {
        var result = text;

        foreach (var client in clients)
        {
            var map = Helpers.PrototypeTags.BuildMap(client);

            // 1) Full-name / generic value replacement (longest value first so
            //    a full name is swapped before its shorter parts).
            foreach (var kv in map
                .Where(kv => !string.IsNullOrWhiteSpace(kv.Value))
                .OrderByDescending(kv => kv.Value.Length)
                .ToList())
            {
                // Text already replaced becomes tag text, so a later, shorter value can only match
                // parts that are still untouched.
                result = ReplaceIgnoringAccents(result, kv.Value, kv.Key);
            }

            // 2) Declined-form replacement for specific name tags.  The LLM may
            //    return a declined form of a name instead of the nominative, so we
            //    also search all known case variants from GreekNameDeclensions and
            //    replace them with the bare tag.
            foreach (var tag in new[]
            {
                "[first_name]", "[last_name]",
                "[father_first_name]", "[father_last_name]",
                "[mother_first_name]", "[mother_last_name]",
                "[spouse_first_name]", "[spouse_last_name]"
            })
            {
                // Tags that the map lacks or holds blank are skipped.
                if (!map.TryGetValue(tag, out var realValue) || string.IsNullOrWhiteSpace(realValue))
                    continue;

                // Longest variant first, so that replacing a shorter form inside a longer declined
                // one does not leave a stray ending behind.
                var variants = GreekNameDeclensions.GetVariants(realValue)
                    .OrderByDescending(v => v.Length);
                foreach (var variant in variants)
                    result = ReplaceIgnoringAccents(result, variant, tag);
            }
        }

        return result;
    }

    /// <summary>
    /// Removes accents by decomposing to FormD, dropping non-spacing marks and recomposing to
    /// FormC. For example, "ά" becomes "α" and "Αθήνα" becomes "Αθηνα".
    /// </summary>
    private static string StripDiacritics(string s)
    {
        var decomposed = s.Normalize(System.Text.NormalizationForm.FormC)
                          .Normalize(System.Text.NormalizationForm.FormD);
        var sb = new System.Text.StringBuilder(decomposed.Length);
        foreach (var c in decomposed)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c)
                != System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                sb.Append(c);
            }
        }
        return sb.ToString().Normalize(System.Text.NormalizationForm.FormC);
    }

    /// <summary>
    /// Searches an accent-stripped copy of the text but copies and replaces in the original, so
    /// untouched parts keep their accents. Indexes are shared between the two strings, which relies
    /// on stripping keeping each character at its position, as with precomposed letters such as "ώ"
    /// to "ω". Matching is ordinal and case-insensitive, so searching "Αθήνα" also replaces
    /// "ΑΘΗΝΑ".
    /// </summary>
    private static string ReplaceIgnoringAccents(string text, string search, string replacement)
    {
        if (string.IsNullOrEmpty(search)) return text;
        var normText = text.Normalize(System.Text.NormalizationForm.FormC);
        var strippedText = StripDiacritics(normText);
        var strippedSearch = StripDiacritics(search.Normalize(System.Text.NormalizationForm.FormC));
        // A search made only of marks strips to an empty string. Returning here leaves the text
        // unchanged and avoids looping forever on a zero-length match.
        if (strippedSearch.Length == 0) return text;

        var sb = new System.Text.StringBuilder();
        int pos = 0;
        while (pos < normText.Length)
        {
            int idx = strippedText.IndexOf(strippedSearch, pos, StringComparison.OrdinalIgnoreCase);
            if (idx < 0)
            {
                sb.Append(normText, pos, normText.Length - pos);
                break;
            }

            sb.Append(normText, pos, idx - pos);
            sb.Append(replacement);
            // The search resumes after the match, so overlaps are not replaced twice: searching
            // "aa" in "aaa" replaces once and keeps the last "a".
            pos = idx + strippedSearch.Length;
        }

        return sb.ToString();
    }

    /// <summary>
    /// Stores the last document as an RTF prototype. Client data is replaced with tags only when
    /// draft clients are known, so a reloaded draft whose case was not recovered is saved as
    /// written. The title is "type — case" when both are known, otherwise the conversation title,
    /// otherwise the generic draft title.
    /// </summary>
    private async Task SaveAsSampleClickAsync()
    {
        if (_prototypesRepo == null || _lastGeneratedDocument == null) return;

        var rtfContent = PlainTextToRtf(_lastDraftClients != null && _lastDraftClients.Count > 0
            ? ReplaceClientDataWithTags(_lastGeneratedDocument, _lastDraftClients)
            : _lastGeneratedDocument);

        var title = _lastDraftDocType != null && _lastDraftCase != null
            ? $"{_lastDraftDocType} — {_lastDraftCase.Title}"
            : _lastConversationTitle ?? S.AiDraftDocTitle;

        var proto = new Prototype
        {
            Title = title,
            BodyRtf = rtfContent
        };
        await _prototypesRepo.InsertAsync(proto);

        AddSystemNote(S.AiSampleSaved);
        ScrollToBottom();
    }

    /// <summary>
    /// Exports the document without tags. The WinRT save picker must be tied to the main window's
    /// handle in a desktop app, so the method returns when there is no window. RTF and DOC choices
    /// are written directly as RTF text. PDF and DOCX are produced by LibreOffice from that RTF.
    /// </summary>
    private async Task DownloadDocumentClickAsync()
    {
        if (_lastGeneratedDocument == null) return;

        var rtf = PlainTextToRtf(_lastGeneratedDocument);

        var suggestedName = _lastDraftDocType != null && _lastDraftCase != null
            ? $"{_lastDraftDocType} — {_lastDraftCase.Title}"
            : _lastConversationTitle ?? S.AiDraftDocTitle;

        var picker = new Windows.Storage.Pickers.FileSavePicker();
        picker.FileTypeChoices.Add("PDF (.pdf)", new List<string> { ".pdf" });
        picker.FileTypeChoices.Add("Word (.docx)", new List<string> { ".docx" });
        picker.FileTypeChoices.Add("Word (.doc)", new List<string> { ".doc" });
        picker.FileTypeChoices.Add("Rich Text (.rtf)", new List<string> { ".rtf" });
        picker.SuggestedFileName = MakeSafeFileName(suggestedName);

        var window = App.MainWindow;
        if (window is null) return;
        var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(window);
        WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);

        var file = await picker.PickSaveFileAsync();
        if (file is null) return;

        var ext = Path.GetExtension(file.Path).ToLowerInvariant();

        if (ext == ".rtf" || ext == ".doc")
        {
            await File.WriteAllTextAsync(file.Path, rtf, System.Text.Encoding.GetEncoding(1253));
            AddSystemNote(S.AiDocumentSaved);
            ScrollToBottom();
            return;
        }

        var sofficePath = await LibreOfficeInstallService.EnsureLibreOfficeAsync(this.XamlRoot);
        // A null path means LibreOffice is unavailable, and the export ends without a note.
        if (sofficePath is null) return;

        var format = ext == ".pdf" ? "pdf" : "docx";

        await LibreOfficeWordConverter.ConvertRtfAsync(rtf, file.Path, format, sofficePath, this.XamlRoot);
        AddSystemNote(S.AiDocumentSaved);
        ScrollToBottom();
    }

    /// <summary>
    /// Replaces every character that is invalid in file names with "_" and trims the result, so
    /// "Lease: 2/3" becomes "Lease_ 2_3". A null input gives an empty name.
    /// </summary>
    private static string MakeSafeFileName(string? s)
    {
        s ??= "";
        foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        return s.Trim();
    }

    /// <summary>
    /// Returns null for a file that is missing, unsupported or unreadable, and lets no exception
    /// reach the caller. Encrypted files are decrypted and parsed in memory; plain files are read
    /// from disk.
    /// </summary>
    private static async Task<string?> TryReadCaseFileTextAsync(CaseFile caseFile)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(caseFile.FilePath) || !File.Exists(caseFile.FilePath))
                return null;

            if (caseFile.IsEncrypted)
                return await TryReadEncryptedFileTextAsync(caseFile);

            return await TryReadFileTextAsync(caseFile.FilePath);
        }
        catch { return null; }
    }

    /// <summary>
    /// Decrypts the whole file in memory. The extension that chooses the parser comes from the name
    /// in the decrypted header, falling back to the stored original name. With neither name there
    /// is no way to pick a parser, so the result is null.
    /// </summary>
    private static async Task<string?> TryReadEncryptedFileTextAsync(CaseFile caseFile)
    {
        try
        {
            var encryptedBytes = await File.ReadAllBytesAsync(caseFile.FilePath);
            var encSvc = new FileEncryptionService(new EncryptionKeyService());

            DecryptedFile decrypted;
            try { decrypted = encSvc.Decrypt(encryptedBytes); }
            catch (System.Security.Cryptography.CryptographicException) { return null; }

            var originalFileName = decrypted.Header.OriginalFileName;
            if (string.IsNullOrWhiteSpace(originalFileName))
                originalFileName = caseFile.OriginalFileName;
            if (string.IsNullOrWhiteSpace(originalFileName))
                return null;

            var ext = Path.GetExtension(originalFileName).ToLowerInvariant();
            return ExtractTextFromBytes(decrypted.Plaintext, ext);
        }
        catch { return null; }
    }

    /// <summary>
    /// The in-memory counterpart of TryReadFileTextAsync's extension dispatch. Text formats are
    /// decoded as UTF-8, RTF as code page 1253 and then stripped, and PDF, DOCX and image files go
    /// to their parsers. Any other extension gives null, and so does any parser exception.
    /// </summary>
    private static string? ExtractTextFromBytes(byte[] content, string ext)
    {
        try
        {
            if (ext == ".txt" || ext == ".csv" || ext == ".log" || ext == ".md")
                return System.Text.Encoding.UTF8.GetString(content);

            if (ext == ".rtf")
                return StripRtfToPlainText(System.Text.Encoding.GetEncoding(1253).GetString(content));

            if (ext == ".pdf")
                return ExtractPdfTextFromBytes(content);

            if (ext == ".docx")
                return ExtractDocxTextFromBytes(content);

            if (ext == ".png" || ext == ".jpg" || ext == ".bmp" || ext == ".gif" || ext == ".tif" || ext == ".jpeg" || ext == ".tiff")
                return ExtractImageTextFromBytes(content, ext);

            return null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Joins the text of every page with line breaks. A PDF with no extractable text, or only
    /// whitespace, gives null.
    /// </summary>
    private static string? ExtractPdfTextFromBytes(byte[] content)
    {
        using var stream = new MemoryStream(content);
        using var document = UglyToad.PdfPig.PdfDocument.Open(stream);
        var sb = new System.Text.StringBuilder();
        foreach (var page in document.GetPages())
            sb.AppendLine(page.Text);
        var result = sb.ToString().Trim();
        return string.IsNullOrWhiteSpace(result) ? null : result;
    }

    /// <summary>
    /// Reads word/document.xml from the DOCX zip and writes one line per w:p paragraph, joining its
    /// w:t runs, so runs "Hel" and "lo" give "Hello". Content outside w:t elements, such as tabs
    /// and breaks, is not emitted. A missing part or empty result gives null.
    /// </summary>
    private static string? ExtractDocxTextFromBytes(byte[] content)
    {
        using var stream = new MemoryStream(content);
        using var archive = new System.IO.Compression.ZipArchive(stream, System.IO.Compression.ZipArchiveMode.Read);
        var entry = archive.GetEntry("word/document.xml");
        if (entry == null) return null;

        using var entryStream = entry.Open();
        var doc = System.Xml.Linq.XDocument.Load(entryStream);
        var ns = (System.Xml.Linq.XNamespace)"http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        var sb = new System.Text.StringBuilder();
        foreach (var p in doc.Descendants(ns + "p"))
        {
            var line = string.Concat(p.Descendants(ns + "t").Select(t => t.Value));
            sb.AppendLine(line);
        }
        var result = sb.ToString().Trim();
        return string.IsNullOrWhiteSpace(result) ? null : result;
    }

    /// <summary>
    /// OCR reads from a StorageFile, so the bytes go to a uniquely named temp file that keeps the
    /// original extension. The finally deletes it even when OCR throws. The call blocks until OCR
    /// finishes; Task.Run moves the async OCR onto the thread pool so its continuations do not need
    /// the blocked calling thread.
    /// </summary>
    private static string? ExtractImageTextFromBytes(byte[] content, string ext)
    {
        var tempPath = Path.Combine(Path.GetTempPath(), $"mlof_temp_{Guid.NewGuid()}" + ext);
        try
        {
            File.WriteAllBytes(tempPath, content);
            return Task.Run(() => ExtractImageTextAsync(tempPath)).GetAwaiter().GetResult();
        }
        finally
        {
            try { File.Delete(tempPath); } catch { }
        }
    }

    /// <summary>
    /// Disk-based dispatch by extension. It uses the same format list as ExtractTextFromBytes and
    /// gives null for a missing file, an unknown extension or any read failure.
    /// </summary>
    private static async Task<string?> TryReadFileTextAsync(string filePath)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                return null;

            var ext = Path.GetExtension(filePath).ToLowerInvariant();

            if (ext == ".txt" || ext == ".csv" || ext == ".log" || ext == ".md")
                return await File.ReadAllTextAsync(filePath);

            if (ext == ".rtf")
                return StripRtfToPlainText(await File.ReadAllTextAsync(filePath, System.Text.Encoding.GetEncoding(1253)));

            if (ext == ".pdf")
                return ExtractPdfText(filePath);

            if (ext == ".docx")
                return ExtractDocxText(filePath);

            if (ext == ".png" || ext == ".jpg" || ext == ".bmp" || ext == ".gif" || ext == ".tif" || ext == ".jpeg" || ext == ".tiff")
                return await ExtractImageTextAsync(filePath);

            return null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Same page-by-page join as ExtractPdfTextFromBytes, opened from a path.
    /// </summary>
    private static string? ExtractPdfText(string filePath)
    {
        using var document = UglyToad.PdfPig.PdfDocument.Open(filePath);
        var sb = new System.Text.StringBuilder();
        foreach (var page in document.GetPages())
            sb.AppendLine(page.Text);
        var result = sb.ToString().Trim();
        return string.IsNullOrWhiteSpace(result) ? null : result;
    }

    /// <summary>
    /// Same paragraph extraction as ExtractDocxTextFromBytes, opened directly from the zip on disk.
    /// </summary>
    private static string? ExtractDocxText(string filePath)
    {
        using var archive = System.IO.Compression.ZipFile.OpenRead(filePath);
        var entry = archive.GetEntry("word/document.xml");
        if (entry == null) return null;

        using var stream = entry.Open();
        var doc = System.Xml.Linq.XDocument.Load(stream);
        var ns = (System.Xml.Linq.XNamespace)"http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        var sb = new System.Text.StringBuilder();
        foreach (var p in doc.Descendants(ns + "p"))
        {
            var line = string.Concat(p.Descendants(ns + "t").Select(t => t.Value));
            sb.AppendLine(line);
        }
        var result = sb.ToString().Trim();
        return string.IsNullOrWhiteSpace(result) ? null : result;
    }

    /// <summary>
    /// Uses an OCR engine for the user's profile languages and returns null when none can be
    /// created. The image is decoded to a premultiplied Bgra8 bitmap before recognition, and empty
    /// or whitespace results give null.
    /// </summary>
    private static async Task<string?> ExtractImageTextAsync(string filePath)
    {
        var ocrEngine = Windows.Media.Ocr.OcrEngine.TryCreateFromUserProfileLanguages();
        if (ocrEngine == null) return null;

        var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(filePath);
        using var stream = await file.OpenAsync(Windows.Storage.FileAccessMode.Read);
        var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream);
        using var softwareBitmap = await decoder.GetSoftwareBitmapAsync(
            Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
            Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied);

        var ocrResult = await ocrEngine.RecognizeAsync(softwareBitmap);
        var text = ocrResult.Text?.Trim();
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }

    private static string? StripRtfToPlainText(string rtf)
    {
        var sb = new System.Text.StringBuilder();
        int i = 0;
        int braceDepth = 0;

        while (i < rtf.Length)
        {
            char c = rtf[i];

            if (c == '{') { braceDepth++; i++; continue; }
            if (c == '}') { braceDepth--; i++; continue; }

            if (c == '\\')
            {
                i++;
                if (i >= rtf.Length) break;

                if (rtf[i] == '\\' || rtf[i] == '{' || rtf[i] == '}')
                {
                    if (braceDepth <= 1) sb.Append(rtf[i]);
                    i++;
                    continue;
                }

                if (i + 2 < rtf.Length && rtf[i] == 'p' && rtf[i + 1] == 'a' && rtf[i + 2] == 'r')
                {
                    if (braceDepth <= 1) sb.AppendLine();
                    i += 3;
                    if (i < rtf.Length && rtf[i] == ' ') i++;
                    continue;
                }

                if (i < rtf.Length && rtf[i] == 'u' && i + 1 < rtf.Length && (char.IsDigit(rtf[i + 1]) || rtf[i + 1] == '-'))
                {
                    i++;
                    int numStart = i;
                    if (i < rtf.Length && rtf[i] == '-') i++;
                    while (i < rtf.Length && char.IsDigit(rtf[i])) i++;
                    if (int.TryParse(rtf.AsSpan(numStart, i - numStart), out int code))
                    {
                        if (braceDepth <= 1) sb.Append((char)(code < 0 ? code + 65536 : code));
                    }
                    if (i < rtf.Length && rtf[i] == '?') { i++; continue; }
                    if (i < rtf.Length && rtf[i] == ' ') { i++; continue; }
                    continue;
                }

                // Handles \' followed by two hex digits, which form one byte decoded through code
                // page 1253. Invalid hex falls through to the generic control-word skip below.
                if (rtf[i] == '\'' && i + 2 < rtf.Length && byte.TryParse(rtf.AsSpan(i + 1, 2), System.Globalization.NumberStyles.HexNumber, null, out byte hex))
                {
                    if (braceDepth <= 1) sb.Append(System.Text.Encoding.GetEncoding(1253).GetString(new[] { hex }));
                    i += 3;
                    continue;
                }

                while (i < rtf.Length && char.IsLetter(rtf[i])) i++;
                // Skips the optional signed numeric parameter of a control word, such as the 24 in
                // \fs24, and then one delimiting space.
                if (i < rtf.Length && (rtf[i] == '-' || char.IsDigit(rtf[i])))
                {
                    if (rtf[i] == '-') i++;
                    while (i < rtf.Length && char.IsDigit(rtf[i])) i++;
                }
                if (i < rtf.Length && rtf[i] == ' ') i++;
                continue;
            }

            if (braceDepth <= 1) sb.Append(c);
            i++;
        }

        return sb.ToString().Trim();
    }

    private static string PlainTextToRtf(string text)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("{\\rtf1\\ansi\\ansicpg1253\\uc1\\deff0{\\fonttbl{\\f0 Calibri;}} ");

        foreach (var ch in text)
        {
            switch (ch)
            {
                case '\\': sb.Append("\\\\"); break;
                case '{': sb.Append("\\{"); break;
                case '}': sb.Append("\\}"); break;
                case '\r': break;
                case '\n': sb.Append("\\par "); break;
                default:
                    if (ch > 127)
                    {
                        short s = (short)ch;
                        sb.Append($"\\u{s}?");
                    }
                    else
                        sb.Append(ch);
                    break;
            }
        }

        sb.Append('}');
        return sb.ToString();
    }

    private void Send_Click(object sender, RoutedEventArgs e) => SendMessageAsync();

    /// <summary>
    /// Enter sends the message. With Shift held, the key is left unhandled so the text box receives
    /// it as a new line.
    /// </summary>
    private void MessageInput_KeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Enter)
        {
            var shiftState = Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(
                VirtualKey.Shift);
            if (!shiftState.HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down))
            {
                e.Handled = true;
                SendMessageAsync();
            }
        }
    }

    /// <summary>
    /// Sends the input with the prior turns. The user text is appended to _history first. The list
    /// is then filtered to user and assistant roles, so the seeded system message is not among the
    /// turns passed. The last turn is taken off and sent as the prompt.
    /// </summary>
    private async Task SendMessageAsync()
    {
        var text = MessageInput.Text?.Trim();
        // Ignored when the trimmed input is empty or another request is still running.
        if (string.IsNullOrEmpty(text) || _isSending) return;

        _isSending = true;
        BtnSend.IsEnabled = false;
        WelcomePanel.Visibility = Visibility.Collapsed;

        // Added only when the history is empty. After a draft or a reload the history is not
        // empty, so no system message is added then.
        if (_history.Count == 0)
        {
            _history.Add(new AiChatService.MessagePayload
            {
                Role = "system",
                Content = S.AiLawOnlySystemMessage
            });
        }

        var userMsg = new ChatMessage { Role = "user", Content = text };
        _messages.Add(userMsg);
        _history.Add(new AiChatService.MessagePayload { Role = "user", Content = text });

        AddMessageBubble(userMsg);
        MessageInput.Text = "";
        ScrollToBottom();
        ShowTypingIndicator();

        try
        {
            _cts?.Cancel();
            // Draft follow-ups get 120 seconds and ordinary chat gets 90.
            _cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(_isDraftMode ? 120 : 90));

            var historyTurns = _history
                .Where(m => m.Role == "user" || m.Role == "assistant")
                .Select(m => new AiGenerationService.HistoryTurn { Role = m.Role, Content = m.Content })
                .ToList();

            // Pass the last user message as the prompt (not embedded in history)
            string promptForBackend = text;
            // The user turn just appended is last, so it is removed and becomes the prompt.
            // History [system, user A, assistant B, user C] sends prompt C with turns [A, B].
            if (historyTurns.Count > 0 && historyTurns[^1].Role == "user")
            {
                promptForBackend = historyTurns[^1].Content;
                historyTurns.RemoveAt(historyTurns.Count - 1);
            }

            // The conversation is created on the first send and titled by this prompt. Its mode is
            // draft_conversation in draft mode and chat otherwise.
            var convUid = await EnsureConversationAsync(_isDraftMode ? "draft_conversation" : "chat", promptForBackend);
            var genResult = await AiGenerationService.GenerateAsync(promptForBackend, historyTurns, null, _cts.Token);
            var reply = genResult.Document;

            HideTypingIndicator();

            var assistantMsg = new ChatMessage { Role = "assistant", Content = reply };
            _messages.Add(assistantMsg);
            _history.Add(new AiChatService.MessagePayload { Role = "assistant", Content = reply });
            AddMessageBubble(assistantMsg);

            // Storage happens after the bubble is shown. A storage failure lands in the generic
            // catch and shows an error note, although the reply is already visible and in
            // _history.
            await PersistMessageAsync(convUid, "user", promptForBackend);
            await PersistMessageAsync(convUid, "assistant", reply, genResult.Model, genResult.TokensInput, genResult.TokensOutput);

            // In draft mode each non-empty reply becomes the document the buttons act on, and the
            // button panel moves below it.
            if (_isDraftMode && !string.IsNullOrWhiteSpace(reply))
            {
                _lastGeneratedDocument = reply;
                ShowDraftActionButtons();
            }
        }
        catch (OperationCanceledException) { HideTypingIndicator(); AddSystemNote(S.AiTimeout); }
        catch (HttpRequestException ex) when (ex.Message.Contains("TOPIC_RESTRICTED", StringComparison.Ordinal))
        {
            HideTypingIndicator();
            var restrictedMsg = new ChatMessage { Role = "assistant", Content = S.AiTopicRestricted };
            _messages.Add(restrictedMsg);
            // Unlike errors shown as notes, a topic refusal is kept in _history, so the model sees
            // it on the next send. It is not stored in the conversation.
            _history.Add(new AiChatService.MessagePayload { Role = "assistant", Content = S.AiTopicRestricted });
            AddMessageBubble(restrictedMsg);
        }
        catch (HttpRequestException ex) when (ex.Message.Contains("AUTH_FAILED", StringComparison.Ordinal))
        { HideTypingIndicator(); AddSystemNote(S.AiAuthFailed); }
        catch (HttpRequestException ex) when (ex.Message.Contains("INSUFFICIENT_QUOTA", StringComparison.Ordinal) || ex.Message.Contains("insufficient_quota", StringComparison.OrdinalIgnoreCase))
        { HideTypingIndicator(); AddSystemNote(S.AiNoQuota); }
        catch (HttpRequestException ex) when (ex.Message.Contains("Rate limit", StringComparison.OrdinalIgnoreCase) || ex.Message.Contains("429", StringComparison.Ordinal) || ex.Message.Contains("Too Many Requests", StringComparison.OrdinalIgnoreCase))
        { HideTypingIndicator(); AddSystemNote(S.AiRateLimit); }
        catch (Exception ex) { HideTypingIndicator(); AddSystemNote(S.Error + ": " + ex.Message); }
        finally
        {
            _isSending = false;
            BtnSend.IsEnabled = true;
            ScrollToBottom();
        }
    }

    /// <summary>
    /// Cancels any request and resets all conversation and draft state, so the next send starts a
    /// new stored conversation. Children are removed from the end backwards so the indexes stay
    /// valid, keeping only WelcomePanel. The old action panel is removed with the other children,
    /// so clearing the reference is enough.
    /// </summary>
    private void NewChat_Click(object sender, RoutedEventArgs e)
    {
        _cts?.Cancel();
        _messages.Clear();
        _history.Clear();
        _lastGeneratedDocument = null;
        _lastDraftCase = null;
        _lastDraftClients = null;
        _lastDraftDocType = null;
        _draftActionPanel = null;
        _isDraftMode = false;
        _lastConversationTitle = null;
        _currentConversationId = null;
        for (int i = ChatPanel.Children.Count - 1; i >= 0; i--)
        {
            if (ChatPanel.Children[i] != WelcomePanel)
                ChatPanel.Children.RemoveAt(i);
        }
        WelcomePanel.Visibility = Visibility.Visible;
        HideTypingIndicator();
    }

    /// <summary>
    /// Opening the sidebar reloads the list each time it is shown; closing only hides it.
    /// </summary>
    private void HistoryToggle_Click(object sender, RoutedEventArgs e)
    {
        if (HistorySidebar.Visibility == Visibility.Visible)
        {
            HistorySidebar.Visibility = Visibility.Collapsed;
        }
        else
        {
            HistorySidebar.Visibility = Visibility.Visible;
            _ = LoadConversationListAsync();
        }
    }

    private void CloseHistory_Click(object sender, RoutedEventArgs e)
    {
        HistorySidebar.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Rebuilds the sidebar from AiChatService. If loading throws, it shows an error line; with no
    /// conversations, an empty-list line. Otherwise each conversation gets a row with a mode icon,
    /// title, optional draft badge, date and delete button. The row whose id equals
    /// _currentConversationId is highlighted, and a divider follows every row except the last.
    /// </summary>
    private async Task LoadConversationListAsync()
    {
        HistoryListPanel.Children.Clear();

        List<AiChatService.ConversationSummary> conversations;
        try { conversations = await AiChatService.GetConversationsAsync(); }
        catch { var errTb = new TextBlock { Text = S.AiHistoryLoadError, FontSize = 12, Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 164, 167, 174)), TextWrapping = TextWrapping.Wrap, Margin = new Microsoft.UI.Xaml.Thickness(8, 12, 8, 0), HorizontalAlignment = HorizontalAlignment.Center }; HistoryListPanel.Children.Add(errTb); return; }

        if (conversations.Count == 0)
        {
            var emptyTb = new TextBlock { Text = S.AiHistoryEmpty, FontSize = 12, Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 164, 167, 174)), TextWrapping = TextWrapping.Wrap, Margin = new Microsoft.UI.Xaml.Thickness(8, 12, 8, 0), HorizontalAlignment = HorizontalAlignment.Center };
            HistoryListPanel.Children.Add(emptyTb);
            return;
        }

        var black = Microsoft.UI.ColorHelper.FromArgb(255, 0, 71, 171);
        var blue25 = Microsoft.UI.ColorHelper.FromArgb(255, 235, 247, 255);
        var blue100 = Microsoft.UI.ColorHelper.FromArgb(255, 209, 236, 255);
        var gray900 = Microsoft.UI.ColorHelper.FromArgb(255, 16, 24, 40);
        var gray500 = Microsoft.UI.ColorHelper.FromArgb(255, 113, 118, 128);
        var gray400 = Microsoft.UI.ColorHelper.FromArgb(255, 164, 167, 174);
        var gray200 = Microsoft.UI.ColorHelper.FromArgb(255, 233, 234, 235);
        var hoverBg = Microsoft.UI.ColorHelper.FromArgb(255, 246, 248, 249);
        var transparent = Microsoft.UI.Colors.Transparent;

        for (int i = 0; i < conversations.Count; i++)
        {
            var conv = conversations[i];
            // The active row is recognized by its id matching the open conversation.
            var isActive = conv.Id == _currentConversationId;
            var isLast = i == conversations.Count - 1;

            var itemRoot = new StackPanel
            {
                Spacing = 0
            };

            var itemContainer = new Border
            {
                Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(isActive ? blue25 : transparent),
                CornerRadius = new Microsoft.UI.Xaml.CornerRadius(0),
                Padding = new Microsoft.UI.Xaml.Thickness(18, 14, 12, 14),
                Tag = conv.Id
            };

            var layout = new Microsoft.UI.Xaml.Controls.Grid { ColumnSpacing = 10 };
            layout.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = Microsoft.UI.Xaml.GridLength.Auto });
            layout.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });
            layout.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = Microsoft.UI.Xaml.GridLength.Auto });

            var modeCircle = new Microsoft.UI.Xaml.Controls.Grid
            {
                Width = 32,
                Height = 32,
                VerticalAlignment = VerticalAlignment.Top
            };
            modeCircle.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse
            {
                Fill = new Microsoft.UI.Xaml.Media.SolidColorBrush(blue25)
            });
            // Draft and draft_conversation share one icon, and every other mode uses the other.
            modeCircle.Children.Add(new FontIcon
            {
                Glyph = conv.Mode == "draft" || conv.Mode == "draft_conversation" ? "\uE8A5" : "\uE8BD",
                FontSize = 14,
                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(black),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            });
            layout.Children.Add(modeCircle);
            Microsoft.UI.Xaml.Controls.Grid.SetColumn(modeCircle, 0);

            var textPanel = new StackPanel { Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
            var titleText = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(conv.Title) ? S.AiHistoryUntitled : conv.Title,
                FontSize = 13,
                FontWeight = isActive ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(gray900),
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxLines = 1
            };
            textPanel.Children.Add(titleText);

            var secondaryRow = new StackPanel
            {
                Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center
            };
            if (conv.Mode == "draft" || conv.Mode == "draft_conversation")
            {
                secondaryRow.Children.Add(new Border
                {
                    Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(blue25),
                    BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(blue100),
                    BorderThickness = new Microsoft.UI.Xaml.Thickness(1),
                    CornerRadius = new Microsoft.UI.Xaml.CornerRadius(6),
                    Padding = new Microsoft.UI.Xaml.Thickness(6, 1, 6, 1),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = S.AiDraftDocTitle,
                        FontSize = 10,
                        FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                        Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(black)
                    }
                });
            }
            secondaryRow.Children.Add(new TextBlock
            {
                Text = FormatConversationDate(conv.UpdatedAt),
                FontSize = 11,
                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(gray500),
                VerticalAlignment = VerticalAlignment.Center
            });
            textPanel.Children.Add(secondaryRow);
            layout.Children.Add(textPanel);
            Microsoft.UI.Xaml.Controls.Grid.SetColumn(textPanel, 1);

            var deleteBtn = new Button
            {
                Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(transparent),
                BorderThickness = new Microsoft.UI.Xaml.Thickness(0),
                Padding = new Microsoft.UI.Xaml.Thickness(6),
                CornerRadius = new Microsoft.UI.Xaml.CornerRadius(8),
                VerticalAlignment = VerticalAlignment.Center,
                Tag = conv.Id,
                Content = new FontIcon { Glyph = "\uE74D", FontSize = 12, Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(gray400) }
            };
            deleteBtn.Click += DeleteConversation_Click;
            Microsoft.UI.Xaml.Controls.Grid.SetColumn(deleteBtn, 2);
            layout.Children.Add(deleteBtn);

            itemContainer.Child = layout;
            // The id travels in Tag, and clicking a row loads that conversation without awaiting
            // the load.
            itemContainer.PointerPressed += (s, args) =>
            {
                if (s is Border b && b.Tag is string id)
                    _ = LoadConversationAsync(id);
            };
            // Hover colours skip the active row, so its highlight survives the pointer passing
            // over it.
            itemContainer.PointerEntered += (s, _) =>
            {
                if (s is Border b && b.Tag is string id && id != _currentConversationId)
                    b.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(hoverBg);
            };
            itemContainer.PointerExited += (s, _) =>
            {
                if (s is Border b && b.Tag is string id && id != _currentConversationId)
                    b.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(transparent);
            };

            itemRoot.Children.Add(itemContainer);

            if (!isLast)
            {
                itemRoot.Children.Add(new Border
                {
                    Height = 1,
                    Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(gray200),
                    Margin = new Microsoft.UI.Xaml.Thickness(18, 0, 18, 0)
                });
            }

            HistoryListPanel.Children.Add(itemRoot);
        }
    }

    /// <summary>
    /// Shows a parsed timestamp in GreekTime. Today's entries show as "HH:mm", the previous day's
    /// as "Yesterday HH:mm", and older ones as "dd/MM/yyyy HH:mm". Unparseable text is returned
    /// unchanged, and null becomes an empty string.
    /// </summary>
    private static string FormatConversationDate(string? isoDate)
    {
        if (DateTimeOffset.TryParse(isoDate, out var dto))
        {
            var local = Helpers.GreekTime.ToDateTime(dto);
            var today = Helpers.GreekTime.Now.DateTime.Date;
            if (local.Date == today) return local.ToString("HH:mm");
            if (local.Date == today.AddDays(-1)) return "Yesterday " + local.ToString("HH:mm");
            return local.ToString("dd/MM/yyyy HH:mm");
        }
        return isoDate ?? "";
    }

    /// <summary>
    /// Replaces the current chat with a stored conversation. It refuses while a request runs. It
    /// leaves the page untouched when loading throws or the conversation has no messages. Stored
    /// messages are replayed as bubbles and as _history, with their roles as stored, so the next
    /// send continues from them.
    /// </summary>
    private async Task LoadConversationAsync(string conversationId)
    {
        if (_isSending) return;

        AiChatService.ConversationDetail? conv = null;
        try { conv = await AiChatService.GetConversationAsync(conversationId); }
        catch { return; }

        if (conv == null || conv.Messages.Count == 0) return;

        _cts?.Cancel();
        _messages.Clear();
        _history.Clear();
        _lastGeneratedDocument = null;
        _lastDraftCase = null;
        _lastDraftClients = null;
        _lastDraftDocType = null;
        _draftActionPanel = null;
        _isDraftMode = conv.Mode == "draft" || conv.Mode == "draft_conversation";

        for (int i = ChatPanel.Children.Count - 1; i >= 0; i--)
        {
            if (ChatPanel.Children[i] != WelcomePanel)
                ChatPanel.Children.RemoveAt(i);
        }
        WelcomePanel.Visibility = Visibility.Collapsed;

        _currentConversationId = conversationId;
        _lastConversationTitle = conv.Title;

        foreach (var msg in conv.Messages)
        {
            var chatMsg = new ChatMessage
            {
                Role = msg.Role,
                Content = msg.Content,
                Timestamp = DateTimeOffset.TryParse(msg.CreatedAt, out var dto) ? Helpers.GreekTime.ToDateTime(dto) : Helpers.GreekTime.Now.DateTime
            };
            _messages.Add(chatMsg);
            _history.Add(new AiChatService.MessagePayload { Role = msg.Role, Content = msg.Content });
            AddMessageBubble(chatMsg);
        }

        // For a draft conversation, the last assistant reply becomes the document. The case and
        // clients are recovered where possible so that Save as sample can still tag client data.
        // The document type is not recovered, so names fall back to the conversation title.
        if (_isDraftMode)
        {
            var lastAssistant = conv.Messages.FindLast(m => m.Role == "assistant");
            if (lastAssistant != null)
            {
                _lastGeneratedDocument = lastAssistant.Content;
                await TryRecoverDraftContextAsync(conv.Messages);
                ShowDraftActionButtons();
            }
        }

        ScrollToBottom();
        // Reloads the sidebar so that the newly opened conversation is highlighted.
        await LoadConversationListAsync();
    }

    /// <summary>
    /// Looks for case titles inside the first user message, ignoring case, and takes the longest
    /// title found. If "Lease" and "Lease dispute" both appear, the 13-character title wins. When
    /// nothing matches or the case no longer loads, the draft case and clients keep their cleared
    /// values.
    /// </summary>
    private async Task TryRecoverDraftContextAsync(List<AiChatService.ConversationMessage> messages)
    {
        if (_casesRepo == null || _clientsRepo == null) return;

        var firstUser = messages.FirstOrDefault(m => m.Role == "user");
        if (firstUser == null) return;

        var content = firstUser.Content;

        var allCases = await _casesRepo.SearchAsync();
        Case? bestMatch = null;
        int bestLen = 0;
        foreach (var c in allCases)
        {
            if (!string.IsNullOrWhiteSpace(c.Title) && content.Contains(c.Title, StringComparison.OrdinalIgnoreCase))
            {
                if (c.Title.Length > bestLen) { bestMatch = c; bestLen = c.Title.Length; }
            }
        }
        if (bestMatch == null) return;

        var caseDetail = await _casesRepo.GetByIdAsync(bestMatch.Id);
        if (caseDetail == null) return;

        var clientIds = await _casesRepo.GetClientIdsAsync(bestMatch.Id);
        var clients = new List<Client>();
        foreach (var cid in clientIds)
        {
            var c = await _clientsRepo.GetByIdAsync(cid);
            if (c != null) clients.Add(c);
        }

        _lastDraftCase = caseDetail;
        _lastDraftClients = clients;
    }

    /// <summary>
    /// Nothing changes when the service reports failure. Deleting the open conversation resets the
    /// chat first, and the list is rebuilt either way.
    /// </summary>
    private async void DeleteConversation_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not string convId) return;

        var ok = await AiChatService.DeleteConversationAsync(convId);
        if (!ok) return;

        if (convId == _currentConversationId)
        {
            NewChat_Click(this, new RoutedEventArgs());
        }

        await LoadConversationListAsync();
    }

    /// <summary>
    /// User bubbles are filled and right-aligned. Assistant bubbles are bordered and left-aligned,
    /// with a name badge and a copy button below. CornerRadius takes topLeft, topRight,
    /// bottomRight, bottomLeft, so the sender-side top corner is the sharp one: (18,4,18,18) for
    /// the user and (4,18,18,18) for the assistant.
    /// </summary>
    private void AddMessageBubble(ChatMessage msg)
    {
        bool isUser = msg.IsUser;

        var bubble = new Border
        {
            Background = isUser
                ? new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 0, 71, 171))
                : new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 246, 248, 249)),
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(isUser ? 18 : 4, isUser ? 4 : 18, 18, 18),
            Padding = new Microsoft.UI.Xaml.Thickness(16, 12, 16, 12),
            MaxWidth = 600,
            HorizontalAlignment = isUser ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            BorderBrush = isUser ? null : new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 233, 234, 235)),
            BorderThickness = isUser ? new Microsoft.UI.Xaml.Thickness(0) : new Microsoft.UI.Xaml.Thickness(1)
        };

        var stackPanel = new StackPanel { Spacing = 4 };

        if (!isUser)
        {
            var badge = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };
            badge.Children.Add(new FontIcon
            {
                Glyph = "\uE945",
                FontSize = 12,
                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 0, 71, 171))
            });
            badge.Children.Add(new TextBlock
            {
                Text = S.MenuAiAssistant,
                FontSize = 11,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 0, 71, 171))
            });
            stackPanel.Children.Add(badge);
        }

        // Text is selectable, so parts of a message can be copied by hand as well.
        var text = new TextBlock
        {
            Text = msg.Content,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 14,
            Foreground = isUser
                ? new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.White)
                : new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 17, 24, 39)),
            IsTextSelectionEnabled = true
        };

        stackPanel.Children.Add(text);

        var timeText = new TextBlock
        {
            Text = msg.Timestamp.ToString("HH:mm"),
            FontSize = 10,
            Foreground = isUser
                ? new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(180, 255, 255, 255))
                : new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 164, 167, 174)),
            HorizontalAlignment = isUser ? HorizontalAlignment.Right : HorizontalAlignment.Left
        };
        stackPanel.Children.Add(timeText);

        bubble.Child = stackPanel;

        if (!isUser)
        {
            var wrapper = new StackPanel
            {
                Spacing = 4,
                HorizontalAlignment = HorizontalAlignment.Left,
                MaxWidth = 620
            };
            wrapper.Children.Add(bubble);

            // The message text rides in Tag, so CopyMessage_Click needs no lookup into _messages.
            var copyBtn = new Button
            {
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 4,
                    Children =
                    {
                        new FontIcon { Glyph = "\uE8C8", FontSize = 12, Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 106, 115, 131)) },
                        new TextBlock { Text = S.Copy, FontSize = 11, Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 106, 115, 131)) }
                    }
                },
                Tag = msg.Content,
                Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent),
                BorderThickness = new Microsoft.UI.Xaml.Thickness(0),
                Padding = new Microsoft.UI.Xaml.Thickness(6, 2, 6, 2)
            };
            copyBtn.Click += CopyMessage_Click;
            wrapper.Children.Add(copyBtn);

            ChatPanel.Children.Add(wrapper);
            return;
        }

        ChatPanel.Children.Add(bubble);
    }

    /// <summary>
    /// Notes are added only to the panel and never to _messages or _history. The model does not see
    /// them, and they vanish on a new chat or reload.
    /// </summary>
    private void AddSystemNote(string text)
    {
        var note = new TextBlock
        {
            Text = text,
            FontSize = 12,
            Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 181, 18, 34)),
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Microsoft.UI.Xaml.Thickness(0, 4, 0, 4)
        };
        ChatPanel.Children.Add(note);
    }

    /// <summary>
    /// Copies the Tag text to the clipboard. It then swaps the label, expected as the second child
    /// of the button's content, for a check mark for 1.2 seconds before restoring it.
    /// </summary>
    private async void CopyMessage_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not string content) return;
        var dataPackage = new Windows.ApplicationModel.DataTransfer.DataPackage();
        dataPackage.SetText(content);
        Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(dataPackage);

        if (btn.Content is StackPanel sp && sp.Children.Count > 1 && sp.Children[1] is TextBlock tb)
        {
            var original = tb.Text;
            tb.Text = "✓";
            await Task.Delay(1200);
            tb.Text = original;
        }
    }

    /// <summary>
    /// Deferred through the dispatcher so it runs after elements just added have been queued.
    /// UpdateLayout then refreshes ScrollableHeight before the view scrolls to it.
    /// </summary>
    private void ScrollToBottom()
    {
        _ = DispatcherQueue.TryEnqueue(() =>
        {
            ChatScrollViewer.UpdateLayout();
            ChatScrollViewer.ChangeView(null, ChatScrollViewer.ScrollableHeight, null);
        });
    }
}

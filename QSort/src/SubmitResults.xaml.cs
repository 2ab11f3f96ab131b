/*
 * A WPF dialog builds survey questions as panels of controls, validates the user's answers and
 * saves the result through ResultManager. Setting SurveyQuestions lays the survey out and records
 * which panel belongs to which question. parseSurvey later reads each panel back by the child
 * positions the format methods created. A Submit click validates the identifier and the survey on
 * the UI thread, then runs DoSubmitResults on a separate thread, which updates status and buttons
 * through the Dispatcher. The submit button's caption carries the dialog state between clicks, and
 * Window_Closing warns while Submitted is false.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using QsortPCL.Data;
using System.Collections.Generic;
using System.Windows.Media;
using QsortPCL;
using QsortPCL.Dao;
using System.Linq;

namespace QSort
{
	/// <summary>
	/// Interaction logic for SubmitResults.xaml
	/// </summary>
	public partial class SubmitResults : Window
    {
        /// <summary>
        /// Captured from the id box after InitializeComponent. It is reused to reset the border of
        /// id and of every survey text box once they pass a check.
        /// </summary>
        private Brush defaultInputBorderBrush;
        /// <summary>
        /// Also taken from id, but used to reset the background of question panels that were marked
        /// red.
        /// </summary>
        private Brush defaultBackgroundBrush;
        private List<SurveyQuestion> surveyQuestions;
        /// <summary>
        /// Links each panel built by LayoutSurvey back to its SurveyQuestion, so parseSurvey can
        /// find the type, Required flag and Id. Entries are added but never removed, and
        /// parseSurvey looks up only panels currently in surveyArea.
        /// </summary>
        private Dictionary<StackPanel, SurveyQuestion> uiToQuestionMap;

        public string ID { 
            get
            {
                return id.Text;
            }
            set
            {
                id.Text = value;
            }
        }

        /// <summary>
        /// Write-only. Assigning it rebuilds the survey UI at once, so it must be set after
        /// construction, when surveyArea exists.
        /// </summary>
        public List<SurveyQuestion> SurveyQuestions
        {
            set
            {
                surveyQuestions = value;
                LayoutSurvey();
            }
        }

        public ResultManager ResultManager { get; set; }
        public Result Result { get; set; }
        /// <summary>
        /// Set to true by a click on the OK caption and passed to SaveResult. Nothing in this class
        /// sets it back to false.
        /// </summary>
        public bool ForceOverwrite { get; set; }
        /// <summary>
        /// Becomes true once SaveResult returns without throwing, whether the result reached the
        /// remote store or was only saved locally.
        /// </summary>
        public bool Submitted { get; private set; }
 		
        public SubmitResults()
		{
			this.InitializeComponent();
            defaultInputBorderBrush = id.BorderBrush;
            defaultBackgroundBrush = id.Background;
            uiToQuestionMap = new Dictionary<StackPanel, SurveyQuestion>();
            Submitted = false;
		}

        private void LayoutSurvey()
        {
            // Clearing removes panels from the window only; uiToQuestionMap still holds them.
            surveyArea.Children.Clear();
            foreach (SurveyQuestion q in surveyQuestions)
            {
                StackPanel question = null;
                // q.Type must be one of these four values. Otherwise question stays null and the
                // Margin read below throws.
                switch (q.Type)
                {
                    case SurveyQuestion.SurveyQuestionType.text:
                        question = formatTextSurvey(q);
                        break;
                    case SurveyQuestion.SurveyQuestionType.yesno:
                        question = formatYesNoSurvey(q);
                        break;
                    case SurveyQuestion.SurveyQuestionType.yestext:
                        question = formatYesTextSurvey(q);
                        break;
                    case SurveyQuestion.SurveyQuestionType.selection:
                        question = formatSelectionSurvey(q);
                        break;
                }

                // Thickness is a struct, so the margin is copied, edited and assigned back.
                // Assigning question.Margin.Bottom directly would not compile.
                Thickness margin = question.Margin;
                margin.Bottom = 6;
                margin.Right = 4;
                question.Margin = margin;

                uiToQuestionMap.Add(question, q);
                surveyArea.Children.Add(question);
            }
        }

        /// <summary>
        /// Builds the layout parseSurvey expects for text questions: the label at child 0 and a
        /// multi-line TextBox at child 1.
        /// </summary>
        private StackPanel formatTextSurvey(SurveyQuestion q)
        {
            StackPanel question = new StackPanel();
            TextBlock label = new TextBlock();
            label.TextWrapping = TextWrapping.WrapWithOverflow;
            label.Text = q.Text;
            question.Children.Add(label);

            TextBox input = new TextBox();
            input.TextWrapping = TextWrapping.Wrap;
            input.AcceptsReturn = true;
            
            question.Children.Add(input);
            return question;
        }

        /// <summary>
        /// Layout: label at child 0, and at child 1 a horizontal panel holding "yes" at index 0 and
        /// "no" at index 1. parseSurvey reads the buttons by these indices.
        /// </summary>
        private StackPanel formatYesNoSurvey(SurveyQuestion q)
        {
            StackPanel question = new StackPanel();
            TextBlock label = new TextBlock();
            label.TextWrapping = TextWrapping.WrapWithOverflow;
            label.Text = q.Text;
            question.Children.Add(label);

            StackPanel selection = new StackPanel();
            selection.Orientation = Orientation.Horizontal;

            RadioButton yes = new RadioButton();
            Thickness margin = yes.Margin;
            margin.Left = 4;
            yes.Margin = margin;
            yes.Content = "yes";
            // A fresh Guid as GroupName keeps each question's pair exclusive to itself, so
            // checking an answer never clears another question's answer.
            yes.GroupName = Guid.NewGuid().ToString();
            selection.Children.Add(yes);

            RadioButton no = new RadioButton();
            margin = no.Margin;
            margin.Left = 4;
            no.Margin = margin;
            no.Content = "no";
            no.GroupName = yes.GroupName;
            selection.Children.Add(no);

            question.Children.Add(selection);
            return question;
        }

        /// <summary>
        /// Same layout as a yes/no question, plus an explanation TextBox at child 2. The box starts
        /// collapsed, and the Checked handlers show it on "yes" and hide it on "no".
        /// </summary>
        private StackPanel formatYesTextSurvey(SurveyQuestion q)
        {
            StackPanel question = new StackPanel();
            TextBlock label = new TextBlock();
            label.TextWrapping = TextWrapping.WrapWithOverflow;
            label.Text = q.Text;
            question.Children.Add(label);

            StackPanel selection = new StackPanel();
            selection.Orientation = Orientation.Horizontal;

            RadioButton yes = new RadioButton();
            Thickness margin = yes.Margin;
            margin.Left = 4;
            yes.Margin = margin;
            yes.Content = "yes";
            yes.GroupName = Guid.NewGuid().ToString();
            yes.Checked += new RoutedEventHandler(yestext_CheckedYes);
            selection.Children.Add(yes);

            RadioButton no = new RadioButton();
            margin = no.Margin;
            margin.Left = 4;
            no.Margin = margin;
            no.Content = "no";
            no.GroupName = yes.GroupName;
            no.Checked += new RoutedEventHandler(yestext_CheckedNo);
            selection.Children.Add(no);

            question.Children.Add(selection);

            TextBox input = new TextBox();
            input.TextWrapping = TextWrapping.Wrap;
            input.AcceptsReturn = true;
            input.Visibility = System.Windows.Visibility.Collapsed;
            question.Children.Add(input);
            return question;
        }

        /// <summary>
        /// Options become vertical radio buttons that share one Guid group name. Null Options leave
        /// no buttons, which parseSurvey rejects because nothing can be checked.
        /// </summary>
        private StackPanel formatSelectionSurvey(SurveyQuestion q)
        {
            StackPanel question = new StackPanel();
            TextBlock label = new TextBlock();
            label.TextWrapping = TextWrapping.WrapWithOverflow;
            if (q.Text != null) 
                label.Text = q.Text;
            question.Children.Add(label);

            StackPanel selection = new StackPanel();
            selection.Orientation = Orientation.Vertical;

            if (q.Options != null)
            {
                string groupName = Guid.NewGuid().ToString();
                foreach (string o in q.Options)
                {
                    RadioButton optionBtn = new RadioButton();

                    Thickness margin = optionBtn.Margin;
                    margin.Left = 4;
                    optionBtn.Margin = margin;
                    optionBtn.Content = o;
                    optionBtn.GroupName = groupName;
                    optionBtn.Checked += new RoutedEventHandler(selection_checked);
                    selection.Children.Add(optionBtn);
                }
            }

            question.Children.Add(selection);
            return question;
        }

        private void yestext_CheckedNo(object sender, RoutedEventArgs e)
        {
            // Walks up from the button to the horizontal panel and then to the question panel.
            // This holds only for the layout from formatYesTextSurvey. Collapsing keeps the typed
            // text, but parseSurvey ignores it while "no" is checked.
            RadioButton btn = (RadioButton)sender;
            StackPanel binder = (StackPanel)btn.Parent;
            StackPanel question = (StackPanel)binder.Parent;

            foreach (FrameworkElement f in question.Children)
            {
                if (f is TextBox)
                {
                    f.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
        }

        private void yestext_CheckedYes(object sender, RoutedEventArgs e)
        {
            RadioButton btn = (RadioButton)sender;
            StackPanel binder = (StackPanel)btn.Parent;
            StackPanel question = (StackPanel)binder.Parent;

            foreach (FrameworkElement f in question.Children)
            {
                if (f is TextBox)
                {
                    f.Visibility = System.Windows.Visibility.Visible;
                }
            }
        }

        private void selection_checked(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Runs on the worker thread started by Button_SubmitClick, hence the Dispatcher-aware
        /// WriteStatus and SetButtons. Each outcome sets a caption that the next click reads: both
        /// exists cases show "OK", which sets ForceOverwrite; other errors restore "Submit";
        /// success shows "Close".
        /// </summary>
        private void DoSubmitResults()
        {
            WriteStatus("Submitting results...", Brushes.Black);
            try {
                ResultManager.SaveResult(Result, ForceOverwrite);
            }
            catch (DAOItemExistsException)
            {
                WriteStatus("Result already exists. Overwrite?", Brushes.Red);
                SetButtons("OK", true, "Cancel", true);
                return;
            }
            catch (DAOResultAlreadyExistsException)
            {
                WriteStatus("Result already submitted. Revise previous?", Brushes.Red);
                SetButtons("OK", true, "Cancel", true);
                return;
            }
            catch (Exception e)
            {
                WriteStatus("Error submiting results: "+e.Message, Brushes.Red);
                SetButtons("Submit", true, "Cancel", true);
                return;
            }

            // SaveResult leaves zero ticks when the remote step was skipped offline or failed with
            // a swallowed error. The local copy exists either way, so both branches set Submitted.
            if (Result.SubmissionTime.Ticks == 0)
            {
                WriteStatus("Results saved. Must be submitted later", Brushes.Orange);
                Submitted = true;
            }
            else
            {
                WriteStatus("Results submited.", Brushes.Green);
                Submitted = true;
            }
            
            SetButtons("Close", true, "Cancel", false);
        }

        private void SetButtons(string submitContent, bool submitEnabled, string cancelContent, bool cancelEnabled)
        {
            // CheckAccess is false on the worker thread, and Invoke then runs the changes
            // synchronously on the UI thread. A null caption leaves the content unchanged, which
            // is how both buttons are disabled during submission.
            if (!this.Dispatcher.CheckAccess())
                status.Dispatcher.Invoke( () =>
                {
                    if (submitContent != null)
                        submit.Content = submitContent;
                    submit.IsEnabled = submitEnabled;
                    if (cancelContent != null)
                        cancel.Content = cancelContent;
                    cancel.IsEnabled = cancelEnabled;
                });
            else
            {
                if (submitContent != null)
                    submit.Content = submitContent;
                submit.IsEnabled = submitEnabled;
                if (cancelContent != null)
                    cancel.Content = cancelContent;
                cancel.IsEnabled = cancelEnabled;
            }
        }

        private void WriteStatus(string msg, Brush colour)
        {
            if (!this.Dispatcher.CheckAccess())
                status.Dispatcher.Invoke(() =>
                {
                    status.Content = msg;
                    status.Foreground = colour;
                });
            else
            {
                status.Content = msg;
                status.Foreground = colour;
            }
        }

        /// <summary>
        /// Reads answers back through the fixed child indices set by the format methods and
        /// validates them. The first invalid item is marked red and an exception is thrown, whose
        /// message Button_SubmitClick shows. Earlier red marks clear only when their question
        /// passes on a later call.
        /// </summary>
        private List<SurveyResponse> parseSurvey()
        {
            List<SurveyResponse> responses = new List<SurveyResponse>();
            foreach (UIElement e in surveyArea.Children)
            {
                if (e is StackPanel)
                {
                    StackPanel question = (StackPanel)e;
                    SurveyQuestion q = null;
                    SurveyResponse response = new SurveyResponse();
                    if (uiToQuestionMap.TryGetValue(question, out q))
                    {
                        switch (q.Type)
                        { 
                            case SurveyQuestion.SurveyQuestionType.text:
                                TextBox text = (TextBox)question.Children[1];
                                if (q.Required && text.Text.Length == 0)
                                {
                                    text.BorderBrush = Brushes.Red;
                                    throw new System.Exception("Response is required for highlighted item");
                                }
                                text.BorderBrush = defaultInputBorderBrush;
                                response.Text = text.Text;
                                break;
                            case SurveyQuestion.SurveyQuestionType.yesno:
                                {
                                    StackPanel selection_ynq = (StackPanel)question.Children[1];
                                    RadioButton q_yes = (RadioButton)selection_ynq.Children[0];
                                    RadioButton q_no = (RadioButton)selection_ynq.Children[1];

                                    if (q.Required && !(q_yes.IsChecked ?? false) && !(q_no.IsChecked ?? false))
                                    {
                                        question.Background = Brushes.Red;
                                        throw new System.Exception("Response is required for highlighted item");
                                    }
                                    question.Background = defaultBackgroundBrush;
                                    // If the question is not required and neither button is
                                    // checked, IsChecked.Value is false, so the answer is recorded
                                    // as "no".
                                    response.Text = q_yes.IsChecked.Value ? "yes" : "no";
                                }
                                break;
                            case SurveyQuestion.SurveyQuestionType.yestext:
                                {
                                    StackPanel selection_yt = (StackPanel)question.Children[1];
                                    RadioButton y = (RadioButton)selection_yt.Children[0];
                                    RadioButton n = (RadioButton)selection_yt.Children[1];

                                    if (q.Required && !(y.IsChecked ?? false) && !(n.IsChecked ?? false))
                                    {
                                        question.Background = Brushes.Red;
                                        throw new System.Exception("Response is required for highlighted item");
                                    }

                                    question.Background = defaultBackgroundBrush;

                                    // With "yes" the explanation is required even when q.Required
                                    // is false. With neither button checked on an optional
                                    // question this is false, and the answer becomes "no".
                                    if (y.IsChecked.Value)
                                    {
                                        TextBox explanation = (TextBox)question.Children[2];
                                        if (explanation.Text.Length == 0)
                                        {
                                            explanation.BorderBrush = Brushes.Red;
                                            throw new System.Exception("Response is required for highlighted item");
                                        }
                                        explanation.BorderBrush = defaultInputBorderBrush;
                                        response.Text = explanation.Text;
                                    }
                                    else
                                    {
                                        response.Text = "no";
                                    }
                                }
                                break;
                            case SurveyQuestion.SurveyQuestionType.selection:
                                {
                                    StackPanel selection = (StackPanel)question.Children[1];
                                    RadioButton sel = selection.Children.OfType<RadioButton>().FirstOrDefault(rad => rad.IsChecked.Value);

                                    // A selection question always needs one checked option,
                                    // whatever q.Required says.
                                    if (sel == null)
                                    {
                                        question.Background = Brushes.Red;
                                        throw new System.Exception("Response is required for highlighted item");
                                    }

                                    question.Background = defaultBackgroundBrush;

                                    response.Text = sel.Content.ToString();
                                }
                                break;
                        }//switch
                        // Each accepted panel yields one response, in display order, tagged with
                        // its question's Id.
                        response.QuestionId = q.Id;
                        responses.Add(response);
                        
                    }//if found match
                }//if type(child) is stackPanel
            }//foreach child
            return responses;
        }

        /// <summary>
        /// submit.Content doubles as the dialog state. "Close" ends the dialog with DialogResult
        /// true, "OK" confirms an overwrite and submits again, and any other caption submits
        /// normally.
        /// </summary>
        private void Button_SubmitClick(object sender, RoutedEventArgs e)
        {
            if ((string)submit.Content == "Close")
            {
                this.DialogResult = true;
                this.Close();
                return;
            }
            else if ((string)submit.Content == "OK")
            {
                ForceOverwrite = true;
            }

            // The identifier is checked before the survey, so survey errors show only once an
            // identifier is entered.
            if (id.Text.Length == 0)
            {
                WriteStatus("Must enter your identifier", Brushes.Red);
                id.BorderBrush = Brushes.Red;
                return;
            }
            try
            {
                Result.SurveyResponses = parseSurvey();
            }
            catch (Exception ex)
            {
                WriteStatus(ex.Message, Brushes.Red);
                return;
            }
            
            // Result.User must already be set by the caller; only its Id is filled in here.
            Result.User.Id = id.Text;
            // Both buttons are disabled before the worker starts, so a second click cannot start
            // another submission. DoSubmitResults enables them again.
            SetButtons(null, false, null, false);
            Thread submitThread = new Thread(new ThreadStart(DoSubmitResults));
            submitThread.Start();
        }
        private void Button_CancelClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false; 
            this.Close();
        }

        private void id_TextChanged(object sender, TextChangedEventArgs e)
        {
            id.BorderBrush = defaultInputBorderBrush;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // While Submitted is false a confirmation box appears. OK cancels the close so the
            // user can go back and submit, and Cancel lets the window close. Cancel-button clicks
            // reach here too, through Close.
            if (!Submitted && MessageBoxResult.Cancel != MessageBox.Show(
                "Results have not been submitted to the server. Press OK to go back and submit your result",
                "RESULTS NOT SUMBITTED",
                MessageBoxButton.OKCancel, MessageBoxImage.Asterisk))
            { 
                e.Cancel = true;
            }
        }

    }//class
}//namespace

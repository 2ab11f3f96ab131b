/*
 * Shows a window where the user picks one topic, with topics grouped by category. Assigning Topics
 * rebuilds the category buttons, a category click fills the topic panel, and a topic click stores
 * that topic in Topic and closes the window. Each button carries its own data in an attached
 * property, so the click handlers read the list or topic straight from the sender. Closing with
 * Escape leaves Topic unchanged.
 */
namespace QSort
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Input;

    using QsortPCL.Data;

    /// <summary>
    /// Interaction logic for TopicSelection.xaml
    /// </summary>
    /// 
    public partial class TopicSelection : Window
    {
        /// <summary>
        /// Result of the selection, assigned by a topic button click just before the window closes.
        /// </summary>
        public QsortPCL.Data.Topic Topic { get; set; }

        private List<QsortPCL.Data.Topic> topics;
        /// <summary>
        /// The setter rebuilds the category panel at once, so it needs InitializeComponent to have
        /// run; a null list fails in the foreach of DisplayCategories.
        /// </summary>
        public List<QsortPCL.Data.Topic> Topics
        {
            get
            {
                return this.topics;
            }
            set
            {
                this.topics = value;
                this.DisplayCategories();
            }
        }

        #region Window events
        public TopicSelection()
        {
            this.InitializeComponent();
        }
        private void Window_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                this.Close();
            }
        }
        #endregion

        /// <summary>
        /// Topics with a null or empty Category go under the "Uncategorised" key. Each category
        /// gets one button, in key order by string.CompareTo, and the panel is cleared first so a
        /// new list fully replaces the old buttons.
        /// </summary>
        private void DisplayCategories()
        {
            categoryPanel.Children.Clear();
            Dictionary<string, List<Topic>> categories = new Dictionary<string, List<Topic>>();
            foreach (Topic topic in this.topics)
            {
                if (topic.Category == null || topic.Category.Length == 0)
                {
                    if (!categories.ContainsKey("Uncategorised")) categories["Uncategorised"] = new List<Topic>();
                    categories["Uncategorised"].Add(topic);
                }
                else
                {
                    if (!categories.ContainsKey(topic.Category)) categories[topic.Category] = new List<Topic>();
                    categories[topic.Category].Add(topic);
                }
            }

            // Dictionary enumeration order is not sorted, so the pairs are copied into a list and
            // sorted by key.
            var sortedCategories = categories.ToList();
            sortedCategories.Sort((firstPair, nextPair) =>
            {
                return firstPair.Key.CompareTo(nextPair.Key);
            }
            );

            foreach (KeyValuePair<string, List<Topic>> cat in sortedCategories)
            {
                Button categoryButton = new Button();
                categoryButton.Content = cat.Key;
                categoryButton.Margin = new Thickness(5.0);
                categoryButton.ToolTip = "Contains " + cat.Value.Count + " topics";
                ButtonCategoryHolder.SetTopics(categoryButton, cat.Value);
                categoryButton.Click += this.categoryButton_Click;
                categoryPanel.Children.Add(categoryButton);

                // This sort runs after the list is attached to the button, but the button holds
                // the same list object, so clicks still show topics ordered by Title.
                cat.Value.Sort((firstPair, nextPair) =>
                {
                    return firstPair.Title.CompareTo(nextPair.Title);
                }
                );
            }

            // Shown when the topic list is empty, because no category then has a button.
            if (categories.Count == 0)
            {
                Label noCategories = new Label();
                noCategories.Content = "No categories found";
                categoryPanel.Children.Add(noCategories);
            }

            // when there's only one category ("Uncategorised"), hide the category stuff and show the topics
            if (categories.Count == 1)
            {
                // With exactly one category, the topics are shown at once. Example: three topics
                // with no category give one "Uncategorised" key, so the category controls are
                // collapsed and its topics are listed. A single named category instead keeps its
                // button visible and shows its topics too.
                List<Topic> topics;
                if (categories.TryGetValue("Uncategorised", out topics))
                {
                    this.categoryLabel.Visibility = Visibility.Collapsed;
                    this.categoryBorder.Visibility = Visibility.Collapsed;
                    // Gives the topic area the space freed by the collapsed category controls.
                    this.topicBorder.Height = 286;
                    this.DisplayTopics(topics);
                }
                else
                {
                    foreach (List<Topic> cat in categories.Values)
                    {
                        this.DisplayTopics(cat);
                    }
                }
            }
        }

        private void DisplayTopics(List<Topic> topics)
        {
            // Clearing first means each category click replaces the previous topic buttons rather
            // than adding to them.
            topicPanel.Children.Clear();

            // A null or empty list gets a label rather than an empty panel.
            if (topics == null || topics.Count == 0)
            {
                Label noTopics = new Label();
                noTopics.Content = "No topics found";
                topicPanel.Children.Add(noTopics);
                return;
            }

            foreach (Topic topic in topics)
            {
                Button topicButton = new Button();
                topicButton.Content = topic.Title;
                topicButton.Margin = new Thickness(5.0);
                topicButton.ToolTip = topic.Description;
                // Stores the whole topic object on the button, so a click needs no lookup.
                ButtonTopicHolder.SetTopic(topicButton, topic);
                topicButton.Click += this.topicButton_Click;
                topicPanel.Children.Add(topicButton);
            }
        }

        #region Topic selection events

        private void categoryButton_Click(object sender, RoutedEventArgs e)
        {
            Button senderButton = (Button)sender;
            // Reads back the list attached to this button in DisplayCategories.
            List<Topic> topics = ButtonCategoryHolder.GetTopics(senderButton);
            this.DisplayTopics(topics);
            
        }

        private void topicButton_Click(object sender, RoutedEventArgs e)
        {
            Button senderButton = (Button)sender;
            // The clicked button holds the topic itself, and closing the window ends the
            // selection.
            this.Topic = ButtonTopicHolder.GetTopic(senderButton);
            this.Close();
        }

        #endregion

        #region Helper classes

        /// <summary>
        /// Attached property that stores a Topic on any dependency object, used here on topic
        /// buttons.
        /// </summary>
        public class ButtonTopicHolder
        {
            /// <summary>
            /// Carries the whole topic object.
            /// </summary>
            public static readonly DependencyProperty TopicProperty = DependencyProperty.RegisterAttached("topic", typeof(QsortPCL.Data.Topic), typeof(ButtonTopicHolder), new FrameworkPropertyMetadata((QsortPCL.Data.Topic)null));

            public static QsortPCL.Data.Topic GetTopic(DependencyObject d)
            {
                return (QsortPCL.Data.Topic)d.GetValue(TopicProperty);
            }

            public static void SetTopic(DependencyObject d, QsortPCL.Data.Topic value)
            {
                d.SetValue(TopicProperty, value);
            }
        }

        public class ButtonCategoryHolder
        {
            /// <summary>
            /// Despite its registered name, this property stores the list of topics for one
            /// category, not the category name.
            /// </summary>
            public static readonly DependencyProperty CategoryProperty = DependencyProperty.RegisterAttached("category", typeof(List<QsortPCL.Data.Topic>), typeof(ButtonCategoryHolder), new FrameworkPropertyMetadata((List<QsortPCL.Data.Topic>)null));

            public static List<QsortPCL.Data.Topic> GetTopics(DependencyObject d)
            {
                return (List<QsortPCL.Data.Topic>)d.GetValue(CategoryProperty);
            }

            public static void SetTopics(DependencyObject d, List<QsortPCL.Data.Topic> value)
            {
                d.SetValue(CategoryProperty, value);
            }
        }
        #endregion
    }
}

using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace QSort
{
    /// <summary>
    /// Shows a picture of a card while it is dragged. The picture is taken when the adorner is
    /// made, before the caller hides the card, and is drawn over the whole window so that it
    /// stays visible while the card itself is hidden.
    /// </summary>
    public class DraggedAdorner : Adorner
    {
        private AdornerLayer layer;
        private RenderTargetBitmap picture;
        private Point position;

        /// <param name="screenPoint">where to draw the picture's top left corner, in screen coordinates</param>
        public DraggedAdorner(Card card, AdornerLayer layer, Point screenPoint)
            : base((UIElement)Window.GetWindow(card).Content)
        {
            this.layer = layer;
            IsHitTestVisible = false;

            // The card is drawn through a brush so the picture does not carry the card's offset
            // inside its canvas.
            int width = (int)System.Math.Max(1, card.ActualWidth);
            int height = (int)System.Math.Max(1, card.ActualHeight);
            DrawingVisual visual = new DrawingVisual();
            using (DrawingContext context = visual.RenderOpen())
            {
                context.DrawRectangle(new VisualBrush(card), null, new Rect(0, 0, width, height));
            }
            picture = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            picture.Render(visual);

            position = AdornedElement.PointFromScreen(screenPoint);
            layer.Add(this);
        }

        /// <summary>
        /// Moves the picture to a new pointer position, in screen coordinates.
        /// </summary>
        public void SetMousePosition(Point screenPoint)
        {
            position = AdornedElement.PointFromScreen(screenPoint);
            InvalidateVisual();
        }

        /// <summary>
        /// Takes the picture off the adorner layer.
        /// </summary>
        public void Detach()
        {
            layer.Remove(this);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            drawingContext.PushOpacity(0.8);
            drawingContext.DrawImage(picture, new Rect(position, new Size(picture.Width, picture.Height)));
            drawingContext.Pop();
        }
    }
}

/*
 * Runs a tangram editing page. Pieces are taken from a pool at the bottom, dragged onto a large
 * board, selected by tap, turned in 45-degree steps, flipped, deleted, and snapped to nearby
 * corners and edges of other pieces. The board list shapeInGraph, the selection CurrentShape, the
 * scroll offsets and the six pool lists are shared by every handler, and selecting a piece is also
 * what puts it on the board list. Collision and hit tests run on each piece's Clipper paths, which
 * are centred on the piece and regenerated by Rotate after any turn. Saving first rejects
 * overlapping layouts, then writes JSON, a colour SVG, a black SVG and a PNG under
 * GraphData.DATA_FOLDER.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Clipper2Lib;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Platform;
using Microsoft.Maui.Storage;
using Tangram.Platforms.Android;
using VectSharp.SVG;
using Color = Microsoft.Maui.Graphics.Color;
using Path = System.IO.Path;
using Point = Microsoft.Maui.Graphics.Point;

namespace Tangram;

public partial class CreationPage : ContentPage
{

    #region Fields

    /// <summary>
    /// Layout position captured at GestureStatus.Started: the dragged piece's position, or the
    /// board's X and Y for a board pan. Running updates add the pan totals to it.
    /// </summary>
    private double startX;
    private double startY;
    /// <summary>
    /// Fourteen fills. DisplayShapePool gives indices 0 to 6 to the modern set and 7 to 13 to the
    /// classic set, one per piece type.
    /// </summary>
    private Brush[] shapeColors = { Brush.OrangeRed, Brush.ForestGreen, Brush.DodgerBlue, Brush.Brown, Brush.OrangeRed, Brush.DarkViolet, Brush.DarkOrange, Brush.Tomato, Brush.YellowGreen, Brush.SteelBlue, Brush.MediumPurple, Brush.GreenYellow, Brush.HotPink, Brush.Orange };

	// Three sizes, Modern(7 shapes, each size) Classic(7 shapes * each size)
	private int topZIndex;
    /// <summary>
    /// Pool lists for the modern set in the small, medium and large sizes (multipliers 1, Sqrt2 and
    /// 2). They hold only the pieces currently shown in the pool.
    /// </summary>
    private List<ShapeStruct> modernShapePool1 = new List<ShapeStruct>();
	private List<ShapeStruct> modernShapePool2 = new List<ShapeStruct>();
	private List<ShapeStruct> modernShapePool3 = new List<ShapeStruct>();
	/// <summary>
	/// The classic set's pools, with the same three multipliers.
	/// </summary>
	private List<ShapeStruct> classicShapePool1 = new List<ShapeStruct>();
	private List<ShapeStruct> classicShapePool2 = new List<ShapeStruct>();
	private List<ShapeStruct> classicShapePool3 = new List<ShapeStruct>();
	/// <summary>
	/// Indexed by currentShapePoolIndex. Values 0 to 2 are modern small to large, and 3 to 5 are
	/// classic small to large, as filled in the constructor.
	/// </summary>
	private List<ShapeStruct>[] allShapePools ;
    /// <summary>
    /// Pieces on the board, most recently selected first. Hit testing walks the list in this order,
    /// and SaveSvg draws it in reverse.
    /// </summary>
    private List<ShapeStruct> shapeInGraph = new List<ShapeStruct>();

    /// <summary>
    /// Z index of the pool container. Each pool piece gets one more, so it sits above the
    /// container.
    /// </summary>
    private int ShapePoolZIndex = 1000000;
    /// <summary>
    /// Set to the page height on every layout.
    /// </summary>
    private double ScreenBottom = 600;

    private ShapeStruct currentShape;
    private string name;
    /// <summary>
    /// Starts true. The constructor sets it false for a new, unnamed design.
    /// </summary>
    private bool saved = true;
    /// <summary>
    /// One recognizer shared by the board and by every pool piece. OnPanUpdated tells the two cases
    /// apart by whether the sender is a Shape.
    /// </summary>
    private PanGestureRecognizer panGesture;
    /// <summary>
    /// Queued on MainPage.refreshQueue in the constructor. Save and Rename later assign its name
    /// and newName.
    /// </summary>
    private Action action = new Action();

    /// <summary>
    /// Current pool, 0 to 5; see allShapePools for what each value selects.
    /// </summary>
    private int currentShapePoolIndex = 0;
    /// <summary>
    /// How far the board is shifted left and up. The board is laid out at (-scrollX, -scrollY), and
    /// the pool is placed relative to these values.
    /// </summary>
    private double scrollX;
    private double scrollY;
    /// <summary>
    /// Pan totals recorded at the first running update of a drag that began in the pool, then
    /// subtracted from later totals. They are reset to zero when the drag ends.
    /// </summary>
    private double offsetTotalX;
    private double offsetTotalY;
    /// <summary>
    /// The only value used as the medium multiplier. GetShapePool and AddToShapePool compare
    /// multipliers with == against it, which matches only this exact double.
    /// </summary>
    private readonly double Sqrt2 = Math.Sqrt(2);
    // The saved pieces are loaded at the first layout only; a later one, after the phone turns,
    // keeps the board as it is.
    private bool loaded;

    #endregion

    #region Functions

    /// <summary>
    /// A null name starts a new design. Otherwise the page edits the saved file of that name, which
    /// OnSizeAllocated loads at the first layout.
    /// </summary>
    public CreationPage(string name = null)
    {
        InitializeComponent();
        // Built here, after the field initializers, because it holds the six list fields. Its
        // order fixes the meaning of each pool index.
        allShapePools = new List<ShapeStruct>[]{ modernShapePool1, modernShapePool2, modernShapePool3, classicShapePool1, classicShapePool2, classicShapePool3 };
        NavigationPage.SetBackButtonTitle(this, Util.LOC("Back"));
        // Goes through the Name property, which also sets the page Title.
        this.Name = name;
        shapeContainer.ZIndex = ShapePoolZIndex;
        panGesture = new PanGestureRecognizer();
        panGesture.PanUpdated += OnPanUpdated;
        // The board gets both the shared pan recognizer and a tap recognizer. Taps select or
        // deselect pieces; pans move the selection or scroll the board.
        graph.GestureRecognizers.Add(panGesture);
        var tap = new TapGestureRecognizer();
        tap.Tapped += OnTapped;
        graph.GestureRecognizers.Add(tap);
        // A named page queues an Update action for that file. An unnamed one is marked unsaved and
        // queues an Add.
        if (Name != null)
        {
            action.type = Action.ActionType.Update;
            action.name = Name;
            MainPage.refreshQueue.Enqueue(action);
        }
        else
        {
            Saved = false;
            action.type = Action.ActionType.Add;
            MainPage.refreshQueue.Enqueue(action);
        }
        
        // The page opens on the small modern pool, matching the two button labels set next.
        currentShapePoolIndex = 0;
        shapeSetButton.Text = Util.LOC("Modern");
        shapeSizeButton.Text = Util.LOC("Small");
    }

    /// <summary>
    /// Switches between the modern and classic sets while keeping the size. Adding 3 modulo 6 maps
    /// 1 (modern medium) to 4 (classic medium), and 4 back to 1.
    /// </summary>
    private void OnShapeSetButtonClicked(object sender, EventArgs e)
    {
		int lastShapePoolIndex = currentShapePoolIndex;
		currentShapePoolIndex = (currentShapePoolIndex + 3) % 6;
        if (currentShapePoolIndex < 3)
        {
			shapeSetButton.Text = Util.LOC("Modern");
		}
        else
        {
			shapeSetButton.Text = Util.LOC("Classic");
		}
		

		// The old pool's pieces are removed from the board before the new pool is built. The
		// second call leaves the container and buttons visible.
		DisplayShapePool(lastShapePoolIndex, false);
		DisplayShapePool(currentShapePoolIndex, true);
	}
	/// <summary>
	/// Cycles the size within the current set. The set base (index/3)*3 is kept and the size steps
	/// 0, 1, 2, 0; for index 5 this gives 3 + 6 % 3 = 3, back to classic small.
	/// </summary>
	private void OnShapeSizeButtonClicked(object sender, EventArgs e)
	{
		int lastShapePoolIndex = currentShapePoolIndex;
        currentShapePoolIndex = ((currentShapePoolIndex/3)*3) + ((currentShapePoolIndex + 1) % 3);
        switch (currentShapePoolIndex%3)
        {
            case 0:
                shapeSizeButton.Text = Util.LOC("Small");
                break;
            case 1:
                shapeSizeButton.Text = Util.LOC("Medium");
                break;
            case 2:
                shapeSizeButton.Text = Util.LOC("Large");
                break;
        }
        
		DisplayShapePool(lastShapePoolIndex, false);
		DisplayShapePool(currentShapePoolIndex, true);
	}

	/// <summary>
	/// Recomputes the board scroll, the pool position and the two pool buttons on every layout
	/// pass. It also hides the pool and shape tools and shows the board toolbar.
	/// </summary>
	protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);

        ScreenBottom = height;
        if (width < graph.WidthRequest)
        {
            // When the page is narrower than the board, the board is centred. A 1280-wide board on
            // a 400-wide page gets scrollX 440 and is laid out at X = -440.
            scrollX = (graph.WidthRequest - width) / 2;
        }
        if (height < graph.WidthRequest)
        {
            scrollY = (graph.HeightRequest - height) / 2;
        }

        absoluteLayout.SetLayoutBounds(graph, new Rect(-scrollX, -scrollY, graph.WidthRequest, graph.HeightRequest));
        UpdateShapeContainerPosition(scrollX, scrollY);


        // The buttons sit inside a 1280 by 1280 area centred in the layout; on a smaller layout
        // the margin is clamped to 0. With a 1500-high layout the margin is 110, and the buttons
        // sit 185 above that area's bottom, less their height, plus 8.
        double scrollViewSafeAreaX = (absoluteLayout.Width - 1280)/2;
        if (scrollViewSafeAreaX<0)
        {
            scrollViewSafeAreaX = 0;
        }
        double scrollViewSafeAreaY = (absoluteLayout.Height - 1280) / 2;
        if (scrollViewSafeAreaY < 0)
        {
            scrollViewSafeAreaY = 0;
        }

        // The two buttons are 110 wide, side by side with 5 between them, from the left edge of
        // the centred area.
        absoluteLayout.SetLayoutBounds(shapeSetButton, new Rect(scrollViewSafeAreaX+5,absoluteLayout.Height- scrollViewSafeAreaY - 185- shapeSetButton.HeightRequest+8, 110, shapeSetButton.HeightRequest));
        absoluteLayout.SetLayoutBounds(shapeSizeButton, new Rect(scrollViewSafeAreaX+5+ 110+5, absoluteLayout.Height- scrollViewSafeAreaY - 185- shapeSizeButton.HeightRequest+8, 110, shapeSizeButton.HeightRequest));
        DisplayShapePool(false);
        DisplayShapeTool(false);
        DisplayGraphTool(true);

        // Loading happens only on the first layout of a named page; see the loaded field.
        if (Name!=null && !loaded)
        {
            Load();
        }
        loaded = true;
	}

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
    }

    #region Properties

    /// <summary>
    /// Setting true shows the plain name as Title. Setting false appends an asterisk only when a
    /// name exists, and leaves an unnamed page's title unchanged.
    /// </summary>
    bool Saved
    {
        get
        {
            return saved;

        }
        set
        {
            saved = value;

            if (saved)
            {
                Title = name;
            }
            else
            {
                if (Name!=null)
                {
                    Title = Name + "*";
                }
            }
        }
    }
    /// <summary>
    /// Null shows the localized untitled title. Otherwise the title is the name, with an asterisk
    /// while unsaved.
    /// </summary>
    string Name
    {
        get
        {
            return name;

        }
        set
        {
            name = value;

            if (name == null)
            {
                Title = Util.LOC("Untitled*");
            }
            else
            {
                if (Saved)
                {
                    Title = name;
                }
                else
                {
                    Title = name + "*";
                }
            }
        }
    }
    /// <summary>
    /// The setter first removes the highlight from the old selection (stroke 2, opaque fill), then
    /// highlights the new one (stroke 4, 80% opaque fill). It raises the new piece to the top z
    /// index and moves it to the front of shapeInGraph, inserting it if absent. This is how a piece
    /// taken from the pool joins the board. Setting null only clears the highlight.
    /// </summary>
    ShapeStruct CurrentShape
    {
        get
        {
            return currentShape;
        }
        set
        {
            if (currentShape != null)
            {
                currentShape.Shape.Stroke = Brush.Gold;
                currentShape.Shape.StrokeThickness = 2;
                var background = currentShape.Shape.Fill;
                if (background is SolidColorBrush solidColorBrush)
                {
                    // Only solid fills are changed; any other brush keeps its alpha.
                    var newColor = solidColorBrush.Color.WithAlpha(1.0f);
                    currentShape.Shape.Fill = new SolidColorBrush(newColor);
                }

            }
            currentShape = value;
            if (currentShape != null)
            {
                currentShape.Shape.Stroke = Brush.Gold;
                currentShape.Shape.StrokeThickness = 4;
                var background = currentShape.Shape.Fill;
                if (background is SolidColorBrush solidColorBrush)
                {
                    var newColor = solidColorBrush.Color.WithAlpha(0.8f);
                    currentShape.Shape.Fill = new SolidColorBrush(newColor);
                }
                topZIndex++;
                currentShape.Shape.ZIndex = topZIndex;
                // Removing before inserting keeps one entry per piece, even when the same piece is
                // selected again.
                shapeInGraph.Remove(currentShape);
                shapeInGraph.Insert(0, currentShape);
            }
        }
    }

    #endregion

    #region Events

    /// <summary>
    /// Selects the first piece in shapeInGraph that contains the tap, so the most recently selected
    /// piece wins where pieces cover the same point. A tap on empty board clears the selection and
    /// shows the pool again.
    /// </summary>
    void OnTapped(Object sender, TappedEventArgs e)
    {
        Point? point = e.GetPosition(graph);
        foreach (var ss in shapeInGraph)
        {
            bool inPath = IsPointInShape(ss, point.Value);
            debugLabel.Text = point.ToString() + " ---> " + inPath.ToString();

            if (inPath)
            {
                // Setting CurrentShape reorders shapeInGraph inside this loop. The return right
                // after stops the loop from continuing over the changed list.
                CurrentShape = ss;
                DisplayShapePool(false);
                DisplayShapeTool(true);
                DisplayGraphTool(false);
                return;
            }
        }
        DisplayShapePool(true);
        DisplayShapeTool(false);
        DisplayGraphTool(true);
        CurrentShape = null;
    }

    /// <summary>
    /// Animates a half turn about the Y axis for horizontal swipes and about the X axis for
    /// vertical ones. The sender must be a Shape.
    /// </summary>
    void OnSwiped(Object sender, SwipedEventArgs e)
    {
        var shape = sender as Shape;
        switch (e.Direction)
        {
            case SwipeDirection.Left:
            case SwipeDirection.Right:
            case SwipeDirection.Left | SwipeDirection.Right:
                shape.RotateYTo(180, 250);
                break;
            case SwipeDirection.Up:
            case SwipeDirection.Down:
            case SwipeDirection.Up | SwipeDirection.Down:
                shape.RotateXTo(180, 250);
                break;
        }
    }

    /// <summary>
    /// Rotates the vector (x, y) by degree, given in degrees, and returns its X part. For example,
    /// (0, 10) at 90 degrees gives -10.
    /// </summary>
    private double RotateX(double degree, double x, double y)
    {
        return x * Math.Cos(degree / 180 * Math.PI) - y * Math.Sin(degree / 180 * Math.PI);
    }
    /// <summary>
    /// Returns the Y part of the same rotation, multiplied by cos(degreeX). With degreeX 180 the
    /// sign flips, matching a piece turned over through its X rotation; (10, 0) at 90 degrees with
    /// degreeX 0 gives 10.
    /// </summary>
    private double RotateY(double degree, double degreeX, double x, double y)
    {
        double rotatedY = y * Math.Cos(degree / 180 * Math.PI) + x * Math.Sin(degree / 180 * Math.PI);
        return rotatedY * Math.Cos(degreeX / 180 * Math.PI);
    }

    /// <summary>
    /// Looks on the board first, then in every pool, and returns null when the shape belongs to
    /// neither.
    /// </summary>
    private ShapeStruct GetShapeStructFromShape(Shape shape)
    {
        foreach (ShapeStruct eachShapeStruct in shapeInGraph)
        {
            if (eachShapeStruct.Shape == shape)
            {
                return eachShapeStruct;
            }
        }

        foreach (var shapeList in allShapePools)
        {
            foreach (ShapeStruct eachShapeStruct in shapeList)
            {
                if (eachShapeStruct.Shape == shape)
                {
                    return eachShapeStruct;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// True while a drag that began on a pool piece is in progress. The first running board update
    /// then records offsetTotalX and offsetTotalY.
    /// </summary>
    private bool isDraggingFromPool = false;
    /// <summary>
    /// Handles three cases: the sender is a pool piece (a drag starting in the pool), the sender is
    /// the board with nothing selected (the board scrolls), or the board with a selection (the
    /// selected piece moves). For running and completed updates in the first and third cases, it
    /// then looks for a snap to another piece and previews or applies it.
    /// </summary>
    void OnPanUpdated(object sender, PanUpdatedEventArgs e)
    {
        var shape = sender as Shape;

        if (shape != null)
        {
            var shapeStruct = GetShapeStructFromShape(shape);
            switch (e.StatusType)
            {
                // Picking up a pool piece grows it back to scale 1 and selects it, which adds it
                // to shapeInGraph. Hiding the pool then removes the other pool pieces.
                case GestureStatus.Started:
                    var layoutBounds = graph.GetLayoutBounds(shape);
                    startX = layoutBounds.X;
                    startY = layoutBounds.Y;
                    shapeStruct.Shape.ScaleTo(1, 250);
                    CurrentShape = shapeStruct;
                    DisplayShapePool(false);
                    DisplayShapeTool(false);
                    DisplayGraphTool(false);
                    Saved = false;
                    // The shared recognizer is taken off the piece, so later pans on it reach only
                    // the board's handler.
                    shape.GestureRecognizers.Clear();
                    isDraggingFromPool=true;
                    break;
                case GestureStatus.Running:
                    // Pan totals are mapped through the piece's rotation, flip and scale before
                    // they are added. For a large pool piece at scale 0.5 with no rotation, a
                    // 40-unit drag moves it 20.
                    double x = startX + RotateX(shape.Rotation, e.TotalX, e.TotalY) * shape.Scale;
                    double y = startY + RotateY(shape.Rotation, shape.RotationX, e.TotalX, e.TotalY) * shape.Scale;
                    Title = ((int)y).ToString();
                    // Keeps the piece's box inside the board's WidthRequest by HeightRequest area.
                    if (x < 0)
                    {
                        x = 0;
                    }
                    if (x + shapeStruct.Width > graph.WidthRequest)
                    {
                        x = graph.WidthRequest - shapeStruct.Width;
                    }
					if (y < 0)
					{
						y = 0;
					}
					if (y + shapeStruct.Height > graph.HeightRequest)
					{
						y = graph.HeightRequest - shapeStruct.Height;
					}
					graph.SetLayoutBounds(shape, new Rect(x, y, shapeStruct.Width, shapeStruct.Height));

                    break;
                case GestureStatus.Completed:
                    shape.GestureRecognizers.Clear();
                    isDraggingFromPool = false;
                    break;
                case GestureStatus.Canceled:
                    shape.GestureRecognizers.Clear();
					isDraggingFromPool = false;
					break;
            }
        }
        else if (CurrentShape == null)
        {
            // Board scrolling is allowed only when no piece is selected.
            switch (e.StatusType)
            {
                case GestureStatus.Started:
                    // graph.X and graph.Y are the board's current offset in the page, which is
                    // zero or negative.
                    startX = graph.X;
                    startY = graph.Y;
                    DisplayShapePool(false);
                    DisplayShapeTool(false);
                    DisplayGraphTool(false);
                    break;
                case GestureStatus.Running:
                    double x = startX + e.TotalX;
                    double y = startY + e.TotalY;

                    // The offset is held between (page size minus board size) and 0. A 400-wide
                    // page and a 1280-wide board allow X from -880 to 0. When the page is wider
                    // than the board, the second test wins and X is 0.
                    if (x < Width - graph.WidthRequest)
                    {
                        x = Width - graph.WidthRequest;
                    }
                    if (x > 0)
                    {
                        x = 0;
                    }
                    if (y < Height - graph.HeightRequest)
                    {
                        y = Height- graph.HeightRequest;
                    }
                    if (y > 0)
                    {
                        y = 0;
                    }

                    absoluteLayout.SetLayoutBounds(graph, new Rect(x, y, graph.WidthRequest, graph.HeightRequest));
                    // The scroll fields are the negated offset. The pool is then moved so it stays
                    // at the bottom of the visible area.
                    scrollX = -x;
                    scrollY = -y;
                    
                    UpdateShapeContainerPosition(scrollX, scrollY);

					break;
                case GestureStatus.Completed:
                    break;
                case GestureStatus.Canceled:
                    break;
            }
            // Board pans return here and skip the snapping below.
            return;
        } else if (CurrentShape != null)
        {
            // A board pan with a selection moves the selected piece, wherever the finger started.
            shape = CurrentShape.Shape;
            switch (e.StatusType)
            {
                case GestureStatus.Started:
                    var layoutBounds = graph.GetLayoutBounds(shape);
                    startX = layoutBounds.X;
                    startY = layoutBounds.Y;
                    
                    DisplayShapePool(false);
                    DisplayShapeTool(false);
                    DisplayGraphTool(false);
                    Saved = false;
                    break;
                case GestureStatus.Running:
                    var currentBounds = graph.GetLayoutBounds(shape);
                    debugLabel.Text = currentBounds.X + "," + currentBounds.Y + "," + currentBounds.Width + "," + currentBounds.Height;
                    // On the first running update of a pool drag, the current totals become the
                    // offset. That update puts the piece at startX and at startY minus its height;
                    // later updates move it by the change since then.
                    if (isDraggingFromPool && offsetTotalX==0 && offsetTotalY==0)
                    {
                        offsetTotalX = e.TotalX;
                        offsetTotalY = e.TotalY;
                        offsetTotalY += currentBounds.Height;
                    }

                    double x = startX + e.TotalX - offsetTotalX;
                    double y = startY + e.TotalY - offsetTotalY;

					// The left, right and top edges are clamped to the board.
					if (x < 0)
                    {
                        x = 0;
                    }
                    if (x + currentBounds.Width > graph.WidthRequest)
                    {
                        x = graph.WidthRequest - currentBounds.Width;
                    }

					if (y < 0)
					{
						y = 0;
					}
					if (y + currentBounds.Height > graph.WidthRequest)
					{
						y = graph.WidthRequest - currentBounds.Height;
					}
					graph.SetLayoutBounds(shape, new Rect(x, y, CurrentShape.Width, CurrentShape.Height));

                    break;
                // Ending the drag resets the pool-drag offset, so the next drag starts fresh, and
                // shows the shape tools again.
                case GestureStatus.Completed:
                    offsetTotalX = 0;
                    offsetTotalY = 0;
					isDraggingFromPool = false;
					DisplayShapeTool(true);
                    break;
                case GestureStatus.Canceled:
                    offsetTotalX = 0;
                    offsetTotalY = 0;
                    isDraggingFromPool = false;
                    break;
            }
		}

        // The three searches below look for the smallest move of at most 15 units that brings the
        // selected piece into contact with another piece. Any move after which the piece would
        // overlap a piece is skipped.
        if (e.StatusType == GestureStatus.Running || e.StatusType == GestureStatus.Completed)
        {
            var selectedLayoutBounds = graph.GetLayoutBounds(shape);
			ShapeStruct selectedShapeStruct = GetShapeStructFromShape(shape);

			// Starts above the 15-unit limit, so a value of 15 or less after the searches means a
			// snap was found. deltaValueX and deltaValueY then hold the move.
			double twoPointDistance = 60.0;
			double deltaValueX = 0;
			double deltaValueY = 0;

			// First step connect vertex
			foreach (var path in selectedShapeStruct.paths)
			{
				// Path points are relative to the piece centre, so the centre (layout X plus half
				// the width) is added to get board coordinates.
				foreach (var point in path)
				{
					double x1 = selectedLayoutBounds.X + selectedShapeStruct.Width / 2 + point.x;
					double y1 = selectedLayoutBounds.Y + selectedShapeStruct.Height / 2 + point.y;
					foreach (var eachShapeStruct in shapeInGraph)
					{
						if (eachShapeStruct.Shape != selectedShapeStruct.Shape)
						{
							foreach (var pathInPath in eachShapeStruct.paths)
							{
								foreach (var pointInPath in pathInPath)
								{
									double x2 = eachShapeStruct.Shape.X + eachShapeStruct.Width / 2 + pointInPath.x;
									double y2 = eachShapeStruct.Shape.Y + eachShapeStruct.Height / 2 + pointInPath.y;
									double twoPointDis = Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));
									// A corner pair qualifies only when it is at most 15 apart and
									// the moved piece overlaps nothing; the nearest such pair
									// wins.
									if (twoPointDis <= 15 && !HasIntersect(selectedShapeStruct, selectedLayoutBounds.X, selectedLayoutBounds.Y, x2 - x1, y2 - y1))
									{
										if (twoPointDis < twoPointDistance)
										{
											twoPointDistance = twoPointDis;
											deltaValueX = x2 - x1;
											deltaValueY = y2 - y1;
										}
									}
								}
							}
						}
					}
				}
			}


			// The edge searches run only when no corner-to-corner snap was found, so corners take
			// precedence.
			if (twoPointDistance <= 15)
			{
			}
			else
			{
				// Second search: each corner of the selected piece against each edge of the other
				// pieces, using the foot of the perpendicular from the corner to the edge.
				foreach (var path in selectedShapeStruct.paths)
				{
					foreach (var point in path)
					{
						double x1 = selectedLayoutBounds.X + selectedShapeStruct.Width / 2 + point.x;
						double y1 = selectedLayoutBounds.Y + selectedShapeStruct.Height / 2 + point.y;
                        PointD currentPoint = new PointD(x1, y1);
						foreach (var eachShapeStruct in shapeInGraph)
						{
							if (eachShapeStruct.Shape != selectedShapeStruct.Shape)
							{
								foreach (var pathInPath in eachShapeStruct.paths)
								{
									if (pathInPath.Count > 1)
									{
                                        for (int i=0;i<pathInPath.Count;i++)
                                        {
                                            var pointInPath = pathInPath[i];
                                            // The last point is joined back to the first, closing
                                            // the outline.
                                            var pointInPath2 = i == (pathInPath.Count - 1) ? pathInPath[0] : pathInPath[i + 1];
											// PointD is a struct, so these additions shift only
											// the local copies into board coordinates; the stored
											// paths stay centred on the piece.
											pointInPath.x += eachShapeStruct.Shape.X + eachShapeStruct.Width / 2;
											pointInPath.y += eachShapeStruct.Shape.Y + eachShapeStruct.Height / 2;
                                            pointInPath2.x += eachShapeStruct.Shape.X + eachShapeStruct.Width / 2;
                                            pointInPath2.y += eachShapeStruct.Shape.Y + eachShapeStruct.Height / 2;
                                            var crossPoint = GetCrossPointInLineSegment(pointInPath, pointInPath2, currentPoint);
											if (crossPoint!=null)
                                            {
												// Distance from the corner to the foot. The move is
												// the vector from the corner to the foot.
												double twoPointDis = Math.Sqrt((crossPoint.Value.x - currentPoint.x) * (crossPoint.Value.x - currentPoint.x) + (crossPoint.Value.y - currentPoint.y) * (crossPoint.Value.y - currentPoint.y));
												if (twoPointDis <= 15 && !HasIntersect(selectedShapeStruct, selectedLayoutBounds.X, selectedLayoutBounds.Y, (crossPoint.Value.x - currentPoint.x), crossPoint.Value.y - currentPoint.y))
												{
													if (twoPointDis < twoPointDistance)
													{
														twoPointDistance = twoPointDis;
														deltaValueX = (crossPoint.Value.x - currentPoint.x);
														deltaValueY = (crossPoint.Value.y - currentPoint.y);
													}
												}
                                            }
										}
									}
								}
							}
						}
					}
				}
			}

			// Third search, run only when neither earlier search snapped: each corner of the other
			// pieces against each edge of the selected piece.
			if (twoPointDistance <= 15)
			{
			}
			else
			{
				foreach (var path in selectedShapeStruct.paths)
				{
					for (int i = 0; i < path.Count; i++)
					{
						var point = path[i];
						var point2 = i == (path.Count-1) ? path[0] : path[i + 1];
						// As in the second search, only the local struct copies are shifted.
						point.x += selectedLayoutBounds.X + selectedShapeStruct.Width / 2;
						point.y += selectedLayoutBounds.Y + selectedShapeStruct.Height / 2;
						point2.x += selectedLayoutBounds.X + selectedShapeStruct.Width / 2;
						point2.y += selectedLayoutBounds.Y + selectedShapeStruct.Height / 2;
						foreach (var eachShapeStruct in shapeInGraph)
						{
							if (eachShapeStruct.Shape != selectedShapeStruct.Shape)
							{
								foreach (var pathInPath in eachShapeStruct.paths)
								{
									foreach (var pointInPath in pathInPath)
									{
										double x3 = pointInPath.x + eachShapeStruct.Shape.X + eachShapeStruct.Width / 2;
										double y3 = pointInPath.y + eachShapeStruct.Shape.Y + eachShapeStruct.Height / 2;
                                        PointD point3 = new PointD(x3, y3);
										var crossPoint = GetCrossPointInLineSegment(point, point2, point3);
										if (crossPoint!=null)
                                        {
											double twoPointDis = Math.Sqrt((crossPoint.Value.x - x3) * (crossPoint.Value.x - x3) + (crossPoint.Value.y - y3) * (crossPoint.Value.y - y3));
											if (twoPointDis <= 15 && !HasIntersect(selectedShapeStruct, selectedLayoutBounds.X, selectedLayoutBounds.Y, (x3 - crossPoint.Value.x), (y3 - crossPoint.Value.y)))
											{
												if (twoPointDis < twoPointDistance)
												{
													twoPointDistance = twoPointDis;
													// Here the move runs from the foot on the selected
													// piece's edge to the other piece's corner, so the
													// selected piece is pushed onto that corner.
													deltaValueX = (x3 - crossPoint.Value.x);
													deltaValueY = (y3 - crossPoint.Value.y);
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}

			// On release the preview outline is removed. When a snap was found, the piece is moved
			// by it, the shape tools are hidden and the pool comes back.
			if (e.StatusType == GestureStatus.Completed)
			{
				if (graph.Contains(selectedShapeStruct.OutlineShape))
				{
					selectedShapeStruct.OutlineShape.IsVisible = false;
					graph.Remove(selectedShapeStruct.OutlineShape);
				}
				if (twoPointDistance <= 15)
				{
					graph.SetLayoutBounds(shape, new Rect(selectedLayoutBounds.X + deltaValueX, selectedLayoutBounds.Y + deltaValueY, selectedShapeStruct.Width, selectedShapeStruct.Height));
					DisplayShapeTool(false);
					DisplayShapePool(true);
				}

			}
			// While dragging, the piece's OutlineShape is added once, copying the piece's rotation
			// and sitting one z step above it. It shows a dashed gold preview at the snapped
			// place, or at the current place when there is no snap, and is hidden when the current
			// place overlaps another piece.
			if (e.StatusType == GestureStatus.Running)
			{
				if (!graph.Contains(selectedShapeStruct.OutlineShape))
				{
                    graph.Add(selectedShapeStruct.OutlineShape);
                    selectedShapeStruct.OutlineShape.RotationX = selectedShapeStruct.Shape.RotationX;
					selectedShapeStruct.OutlineShape.Rotation = selectedShapeStruct.Shape.Rotation;
					selectedShapeStruct.OutlineShape.ZIndex = selectedShapeStruct.Shape.ZIndex + 1;

				}
				if (twoPointDistance <= 15)
				{
                    graph.SetLayoutBounds(selectedShapeStruct.OutlineShape, new Rect(selectedLayoutBounds.X + deltaValueX, selectedLayoutBounds.Y + deltaValueY, selectedShapeStruct.Width, selectedShapeStruct.Height));
                    selectedShapeStruct.OutlineShape.StrokeThickness = 2;
                    selectedShapeStruct.OutlineShape.Stroke = Brush.Gold;
                    selectedShapeStruct.OutlineShape.StrokeLineJoin = PenLineJoin.Round;
                    selectedShapeStruct.OutlineShape.StrokeDashArray = new DoubleCollection() { 2, 1 };
                    selectedShapeStruct.OutlineShape.IsVisible = true;
                }
                else
				{
                    if (HasIntersect(selectedShapeStruct, selectedLayoutBounds.X, selectedLayoutBounds.Y,0, 0))
                    {
						selectedShapeStruct.OutlineShape.IsVisible = false;
					}
					else
					{
						graph.SetLayoutBounds(selectedShapeStruct.OutlineShape, new Rect(selectedLayoutBounds.X, selectedLayoutBounds.Y, selectedShapeStruct.Width, selectedShapeStruct.Height));
						selectedShapeStruct.OutlineShape.StrokeThickness = 2;
						selectedShapeStruct.OutlineShape.Stroke = Brush.Gold;
						selectedShapeStruct.OutlineShape.StrokeLineJoin = PenLineJoin.Round;
						selectedShapeStruct.OutlineShape.StrokeDashArray = new DoubleCollection() { 2, 1 };
						selectedShapeStruct.OutlineShape.IsVisible = true;

					}

				}

			}

		}
	}

	/// <summary>
	/// Translates both pieces' centred paths to board positions, the first at currentX/currentY
	/// plus the delta. It returns their Clipper intersection with the NonZero rule at 0 decimal
	/// places of precision.
	/// </summary>
	private PathsD Intersect(ShapeStruct shapeStruct1, double currentX, double currentY, ShapeStruct shapeStruct2, double deltaX, double deltaY)
	{
		double shapeCurrentX1 = currentX + shapeStruct1.Width / 2 + deltaX;
		double shapeCurrentY1 = currentY + shapeStruct1.Height / 2 + deltaY;
		double shapeCurrentX2 = shapeStruct2.Shape.X + shapeStruct2.Width / 2;
		double shapeCurrentY2 = shapeStruct2.Shape.Y + shapeStruct2.Height / 2;

		PathsD transformedPath1 = Clipper.TranslatePaths(shapeStruct1.paths, shapeCurrentX1, shapeCurrentY1);
		PathsD transformedPath2 = Clipper.TranslatePaths(shapeStruct2.paths, shapeCurrentX2, shapeCurrentY2);

		return Clipper.Intersect(transformedPath1, transformedPath2, Clipper2Lib.FillRule.NonZero, 0);
	}

	/// <summary>
	/// Returns true as soon as the intersection with any other board piece has at least one path,
	/// for the piece moved by (deltaX, deltaY) from currentX/currentY. The piece itself is skipped
	/// by comparing Shape references.
	/// </summary>
	private bool HasIntersect(ShapeStruct shapeStruct, double currentX, double currentY, double deltaX, double deltaY)
    {
		foreach (var eachShapeStruct in shapeInGraph)
		{
			if (eachShapeStruct.Shape != shapeStruct.Shape)
			{
				PathsD intersectionPath = Intersect(shapeStruct,currentX, currentY, eachShapeStruct, deltaX, deltaY);
				if (intersectionPath.Count > 0)
				{
					return true;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Merges every board piece's paths, translated to board coordinates, into one PathsD. An empty
	/// board gives an empty result.
	/// </summary>
	private PathsD Union()
	{

		PathsD unionPath = new PathsD();
		foreach (var shapeStruct in shapeInGraph)
		{
			double shapeCurrentX = shapeStruct.Shape.X + shapeStruct.Width / 2;
			double shapeCurrentY = shapeStruct.Shape.Y + shapeStruct.Height / 2;

			PathsD transformedPath = Clipper.TranslatePaths(shapeStruct.paths, shapeCurrentX, shapeCurrentY);
			unionPath = Clipper.Union(unionPath, transformedPath, Clipper2Lib.FillRule.NonZero, 0);
		}
		return unionPath;
	}


	/// <summary>
	/// Turns the selected piece 45 degrees the opposite way from RightRotateShape, animated over
	/// 250 ms. The button stays disabled until the animation ends, and taps while it is disabled
	/// return at once.
	/// </summary>
	void LeftRotateShape(Object sender, EventArgs e)
    {
        if (CurrentShape != null)
        {
            if (!btnLeftRotateShape.IsEnabled)
            {
                return;
            }
            btnLeftRotateShape.IsEnabled = false;
            var shapeStruct = CurrentShape;
            var shape = CurrentShape.Shape;
            // The rotation is first cut toward zero to a multiple of 45, so each step lands
            // exactly on one. For example, 100 becomes 90 and -100 becomes -90.
            int steps = (int)(shape.Rotation / 45);
            if (shape.Rotation != 45 * steps)
            {
                shape.Rotation = 45 * steps;
            }
            // A turned-over piece (RotationX 180) is mirrored, so the sign of the step is reversed
            // to keep the same on-screen direction.
            if (shape.RotationX == 0)
            {
                var newDegree = shape.Rotation - 45;
                shape.RotateTo(newDegree, 250).ContinueWith((t) => {
                    // A full turn reaching -360 is reset to 0 after the animation, so repeated
                    // turns do not grow the angle without limit.
                    if (newDegree == -360)
                    {
                        shape.Rotation = 0;
                    }

                    // Rotate regenerates the collision paths from the new Rotation and RotationX.
                    // Snapping and overlap tests would use stale geometry without it. It is the piece
                    // that was tapped, even if another is selected by now.
                    shapeStruct.Rotate();
                    MainThread.InvokeOnMainThreadAsync(() => {
                        btnLeftRotateShape.IsEnabled = true;
                    });
                }

                );
            }
            else if (shape.RotationX == 180)
            {
				var newDegree = shape.Rotation + 45;
				shape.RotateTo(newDegree, 250).ContinueWith((t) => {
					if (newDegree == 360)
					{
						shape.Rotation = 0;
					}
					shapeStruct.Rotate();
                    MainThread.InvokeOnMainThreadAsync(() => {
                        btnLeftRotateShape.IsEnabled = true;
                    });
                }

				);

			}
            else
            {
                // A flip is still turning the piece over: the tap is dropped.
                btnLeftRotateShape.IsEnabled = true;
            }
            Saved = false;
        }
    }

    /// <summary>
    /// Same steps as LeftRotateShape with the signs swapped: +45 for an unflipped piece, -45 for a
    /// turned-over one.
    /// </summary>
    void RightRotateShape(Object sender, EventArgs e)
    {
        if (CurrentShape != null)
        {

			if (!btnRightRotateShape.IsEnabled)
            {
                return;
            }
            btnRightRotateShape.IsEnabled = false;
            var shapeStruct = CurrentShape;
			var shape = CurrentShape.Shape;
            int steps = (int)(shape.Rotation / 45);
            if (shape.Rotation != 45 * steps)
            {
                shape.Rotation = 45 * steps;
            }

			if (shape.RotationX == 0)
            {
				var newDegree = shape.Rotation + 45;
				shape.RotateTo(newDegree, 250).ContinueWith((t) => {
					if (newDegree == 360)
					{
						shape.Rotation = 0;
					}
					shapeStruct.Rotate();
                    MainThread.InvokeOnMainThreadAsync(() => {
                        btnRightRotateShape.IsEnabled = true;
                    });
                }

				);

			}
            else if (shape.RotationX == 180)
            {
				var newDegree = shape.Rotation - 45;
				shape.RotateTo(newDegree, 250).ContinueWith((t) => {
					if (newDegree == -360)
					{
						shape.Rotation = 0;
					}
					shapeStruct.Rotate();
                    MainThread.InvokeOnMainThreadAsync(() => {
                        btnRightRotateShape.IsEnabled = true;
                    });
                }

				);

			}
            else
            {
                btnRightRotateShape.IsEnabled = true;
            }
			Saved = false;
		}
	}

	/// <summary>
	/// Turns the selected piece over by animating RotationX between 0 and 180, then sets the exact
	/// end value. The rotate buttons and SaveSvg compare RotationX with == 0 and == 180. Rotate
	/// then regenerates the paths.
	/// </summary>
	void FlipShape(Object sender, EventArgs e)
    {
        if (CurrentShape != null)
        {
			if (!btnFlipShape.IsEnabled)
			{
				return;
			}
			btnFlipShape.IsEnabled = false;

            var shapeStruct = CurrentShape;
			var shape = CurrentShape.Shape;

            if (shape.RotationX == 0)
            {
				shape.RotateXTo(180, 250).ContinueWith((t) => {
					shape.RotationX = 180;
					shapeStruct.Rotate();
                    MainThread.InvokeOnMainThreadAsync(() => {
                        btnFlipShape.IsEnabled = true;
                    });
                }

				);
			}
            else if (shape.RotationX == 180)
            {
				shape.RotateXTo(0, 250).ContinueWith((t) => {
					shape.RotationX = 0;
					shapeStruct.Rotate();
                    MainThread.InvokeOnMainThreadAsync(() => {
                        btnFlipShape.IsEnabled = true;
                    });
                }

				);
			}
			Saved = false;
		}
    }

    /// <summary>
    /// Takes the selected piece off the board and out of shapeInGraph, then clears the selection.
    /// </summary>
    void DeleteShape(Object sender, EventArgs e)
    {
        if (CurrentShape != null)
        {
            RemoveFromGraph(CurrentShape);
            CurrentShape = null;
            Saved = false;
        }
	}

  

    /// <summary>
    /// Shows or hides the pool container and its two buttons. In both cases it takes the listed
    /// pool's pieces off the board, except the selected one, and empties the list. When showing, it
    /// then builds seven new pieces, so a piece dragged out is replaced by a fresh one the next
    /// time the pool appears.
    /// </summary>
    void DisplayShapePool(int shapePoolIndex, bool visible)
    {
		    shapeContainer.IsVisible = visible;
        shapeSetButton.IsVisible = visible;
        shapeSizeButton.IsVisible = visible;

        var shapeStructList = allShapePools[shapePoolIndex];
		if (visible)
        {
            foreach (var ss in shapeStructList.ToArray())
            {
                if (ss!= CurrentShape)
                {
                    ss.Shape.IsVisible = false;
                    graph.Remove(ss.Shape);
                }
            }
            shapeStructList.Clear();

            // Indices 0 to 2 are modern and 3 to 5 classic. Within each set the index picks
            // multiplier 1, Sqrt2 or 2.
            if (shapePoolIndex<=2)
            {
                double multiplier = 1;
                if (shapePoolIndex == 0)
                {
					multiplier = 1;
				}
                if (shapePoolIndex == 1)
                {
					multiplier = Sqrt2;
				}
                if (shapePoolIndex == 2)
                {
					multiplier = 2;
				}

                ShapeStruct shapeStruct;
                // Each modern type uses the colour at its own index, 0 to 6.
                shapeStruct = new ShapeStruct(ShapeType.Circle, shapeColors[0], multiplier);
                AddToShapePool(shapeStruct);
                shapeStruct = new ShapeStruct(ShapeType.CompositeTriangle, shapeColors[1], multiplier);
                AddToShapePool(shapeStruct);
                shapeStruct = new ShapeStruct(ShapeType.Trapezoid, shapeColors[2], multiplier);
                AddToShapePool(shapeStruct);
                shapeStruct = new ShapeStruct(ShapeType.LeftHalfCircle, shapeColors[3], multiplier);
                AddToShapePool(shapeStruct);
                shapeStruct = new ShapeStruct(ShapeType.RightHalfCircle, shapeColors[4], multiplier);
                AddToShapePool(shapeStruct);
                shapeStruct = new ShapeStruct(ShapeType.CompositeCircle, shapeColors[5], multiplier);
                AddToShapePool(shapeStruct);
                shapeStruct = new ShapeStruct(ShapeType.Triangle, shapeColors[6], multiplier);
                AddToShapePool(shapeStruct);
            }
            else if (shapePoolIndex <= 5)
            {
                double multiplier = 1;
                if (shapePoolIndex == 3)
                {
					multiplier = 1;
				}
                if (shapePoolIndex == 4)
                {
					multiplier = Sqrt2;
				}
                if (shapePoolIndex == 5)
                {
					multiplier = 2;
				}

                ShapeStruct shapeStruct;
                // Classic types use colours 7 to 13.
                shapeStruct = new ShapeStruct(ShapeType.Classic_Triangle1, shapeColors[7], multiplier);
                AddToShapePool(shapeStruct);
                shapeStruct = new ShapeStruct(ShapeType.Classic_Parallelogram2, shapeColors[8], multiplier);
                AddToShapePool(shapeStruct);
                shapeStruct = new ShapeStruct(ShapeType.Classic_Triangle3, shapeColors[9], multiplier);
                AddToShapePool(shapeStruct);
                shapeStruct = new ShapeStruct(ShapeType.Classic_Triangle4, shapeColors[10], multiplier);
                AddToShapePool(shapeStruct);
                shapeStruct = new ShapeStruct(ShapeType.Classic_Square5, shapeColors[11], multiplier);
                AddToShapePool(shapeStruct);
                shapeStruct = new ShapeStruct(ShapeType.Classic_Triangle6, shapeColors[12], multiplier);
                AddToShapePool(shapeStruct);
                shapeStruct = new ShapeStruct(ShapeType.Classic_Triangle7, shapeColors[13], multiplier);
                AddToShapePool(shapeStruct);
            }
        }
        else
        {
            foreach (var ss in shapeStructList.ToArray())
            {
                if (ss != CurrentShape)
                {
					ss.Shape.IsVisible = false;
					graph.Remove(ss.Shape);
				}
			}
            shapeStructList.Clear();
		}
		
	}

    /// <summary>
    /// Shows or hides the current pool, then forces the selected piece to be visible.
    /// </summary>
    void DisplayShapePool(bool visible)
    {
        DisplayShapePool(currentShapePoolIndex, visible);
        if (CurrentShape != null)
        {
            CurrentShape.Shape.IsVisible = true;
        }
	}

	void DisplayShapeTool(bool visible)
    {
        toolContainer.IsVisible = visible;
    }

	void DisplayGraphTool(bool visible)
	{
		graphToolbar.IsVisible = visible;
	}

	/// <summary>
	/// Maps a piece type and multiplier to one of the six pool lists: the seven modern types to the
	/// modern pools and the seven classic types to the classic ones.
	/// </summary>
	List<ShapeStruct> GetShapePool(ShapeType shapeType, double multiplier)
    {
        if (shapeType == ShapeType.Circle|| shapeType == ShapeType.CompositeTriangle|| shapeType == ShapeType.Trapezoid
            || shapeType == ShapeType.LeftHalfCircle|| shapeType == ShapeType.RightHalfCircle|| shapeType == ShapeType.CompositeCircle|| shapeType == ShapeType.Triangle)
        {
            // The pool is chosen by exact double equality, so callers must pass exactly 1,
            // Sqrt2 or 2. Any other multiplier returns null, and AddToShapePool would then
            // throw.
            if (multiplier == 1)
            {
                return modernShapePool1;
			}
			if (multiplier == Sqrt2)
			{
                return modernShapePool2;
			}
			if (multiplier == 2)
			{
                return modernShapePool3;
			}
		}
		if (shapeType == ShapeType.Classic_Triangle1 || shapeType == ShapeType.Classic_Parallelogram2 || shapeType == ShapeType.Classic_Triangle3
			|| shapeType == ShapeType.Classic_Triangle4 || shapeType == ShapeType.Classic_Square5 || shapeType == ShapeType.Classic_Triangle6 || shapeType == ShapeType.Classic_Triangle7)
		{
			if (multiplier == 1)
			{
				return classicShapePool1;
			}
			if (multiplier == Sqrt2)
			{
				return classicShapePool2;
			}
			if (multiplier == 2)
			{
				return classicShapePool3;
			}
		}
        // Types outside both sets also return null.
        return null;

	}

    /// <summary>
    /// The same lookup, using the piece's own type and multiplier.
    /// </summary>
    List<ShapeStruct> GetShapePool(ShapeStruct shapeStruct)
    {
        return GetShapePool(shapeStruct.ShapeType, shapeStruct.multiplier);

	}

	/// <summary>
	/// Registers a new piece in its pool and attaches the shared pan recognizer. It adds the piece
	/// to the board at its fixed slot in the pool band and shows it shrunk by 1/multiplier, with no
	/// rotation or flip.
	/// </summary>
	void AddToShapePool(ShapeStruct shapeStruct)
    {
        shapeStruct.Shape.ZIndex = ShapePoolZIndex + 1;
        var shapeStructList = GetShapePool(shapeStruct);
        shapeStructList.Add(shapeStruct);
        shapeStruct.Shape.GestureRecognizers.Add(panGesture);

        // The band's height reference is the smaller of the layout height and 1280. For a 900-high
        // layout, 1280 + (900 - 1280) = 900.
        double screenHeight = absoluteLayout.Height;
        double safeAreaHeight = 1280;
        if ((screenHeight - safeAreaHeight) < 0)
        {
            safeAreaHeight = safeAreaHeight + (screenHeight - safeAreaHeight);
        }

        graph.Add(shapeStruct.Shape);
        double x = 0;
        double y = 0;
        // Each type has a fixed slot, with y measured from 185 above the band's bottom. The last
        // four modern types form a second row at offset 100 instead of 10.
        switch(shapeStruct.ShapeType)
        {
            case ShapeType.Circle:
                x = 10;
                y = safeAreaHeight - 185 + 10;
                break;
            case ShapeType.CompositeTriangle:
                x = 95;
                y = safeAreaHeight - 185 + 10;
                break;
            case ShapeType.Trapezoid:
                x = 280;
                y = safeAreaHeight - 185 + 10;
                break;
            case ShapeType.LeftHalfCircle:
                x = 70;
                y = safeAreaHeight - 185 + 95 + 5 ;
                break;
            case ShapeType.RightHalfCircle:
                x = -20;
                y = safeAreaHeight - 185 + 95 + 5;
                break;
            case ShapeType.CompositeCircle:
                x = 140;
                y = safeAreaHeight - 185 + 95 + 5 ;
                break;
            case ShapeType.Triangle:
                x = 323;
                y = safeAreaHeight - 185 + 95 + 5 ;
                break;
            case ShapeType.Classic_Triangle1:
                x = 10;
                y = safeAreaHeight - 185+20;
                break;
            case ShapeType.Classic_Parallelogram2:
                x = 150;
                y = safeAreaHeight - 185+132;
                break;
            case ShapeType.Classic_Triangle3:
                x = 130;
                y = safeAreaHeight - 185+10;
                break;
            case ShapeType.Classic_Triangle4:
                x = 95;
                y = safeAreaHeight - 185 + 80;
                break;
            case ShapeType.Classic_Square5:
                x = 255;
                y = safeAreaHeight - 185 + 65;
                break;
            case ShapeType.Classic_Triangle6:
                x = 325;
                y = safeAreaHeight - 185 + 100;
                break;
            case ShapeType.Classic_Triangle7:
                x = 357;
                y = safeAreaHeight - 185+10;
                break;
        }
        var rect = new Rect();
        // The piece is scaled around its centre by 1/multiplier, so half the size lost by scaling,
        // (Width - Width/multiplier)/2, is subtracted to put the visible edge at the slot.
        // 2*(multiplier-1) adds a small shift for larger sizes. With multiplier 2 and width 200
        // that is -50 + 2.
        rect.X = x + scrollX-7- (shapeStruct.Width - shapeStruct.Width / shapeStruct.multiplier) / 2+2*(shapeStruct.multiplier-1) ;
        rect.Y = y+scrollY+5 - (shapeStruct.Height - shapeStruct.Height / shapeStruct.multiplier) / 2+2*(shapeStruct.multiplier-1) ;
        rect.Width = shapeStruct.Width;
        rect.Height = shapeStruct.Height;
        graph.SetLayoutBounds(shapeStruct.Shape, rect);
        // Rotation and flip are reset before Rotate, so the collision paths match an unturned
        // piece.
        shapeStruct.Shape.RotationX = 0;
        shapeStruct.Shape.Rotation = 0;
        shapeStruct.Rotate();
        shapeStruct.Shape.Stroke = Brush.Gold;
        // The pool stroke is set so that after the 1/multiplier scale it looks close to full size.
        // 3*Sqrt2 at scale 1/Sqrt2 shows as 3 and 8 at scale 0.5 shows as 4, against 2 at
        // multiplier 1.
        double strokeThickness = 2;
        if (shapeStruct.multiplier == Sqrt2)
        {
            strokeThickness = 3 * Sqrt2;
        }
        else if (shapeStruct.multiplier == 2)
        {
            strokeThickness = 8;
        }
        shapeStruct.Shape.StrokeThickness = strokeThickness;
        shapeStruct.Shape.Scale = 1.0 / shapeStruct.multiplier;

    }

    /// <summary>
    /// Searches only the current pool. The loop breaks right after Remove, so the changed list is
    /// not enumerated further.
    /// </summary>
    void RemoveFromShapePool(Shape shape)
    {
        var shapeStructList = allShapePools[currentShapePoolIndex];
        foreach (var eachShape in shapeStructList)
        {
            if (eachShape.Shape == shape)
            {
                shapeStructList.Remove(eachShape);
                shape.GestureRecognizers.Clear();

                break;
            }
        }

    }

    /// <summary>
    /// A null piece is ignored.
    /// </summary>
    void RemoveFromGraph(ShapeStruct shapeStruct)
    {
        if (shapeStruct!=null)
        {
            graph.Remove(shapeStruct.Shape);
            shapeInGraph.Remove(shapeStruct);
        }

    }

    /// <summary>
    /// Moves the pool container and every piece of the current pool to the band at the bottom of
    /// the visible area for the given scroll. It runs after each layout and each board pan.
    /// </summary>
    void UpdateShapeContainerPosition(double scrollX, double scrollY)
    {
        
			double screenHeight = absoluteLayout.Height;
			double safeAreaHeight = 1280;
			if ((screenHeight - safeAreaHeight) < 0)
			{
				safeAreaHeight = safeAreaHeight + (screenHeight - safeAreaHeight);
			}
			// Update shape container
			var graphBounds = graph.GetLayoutBounds(shapeContainer);
			// The container sits 5 left of the visible area's edge (5 - 10) and 5 below the band
			// top.
			graphBounds.X = 5 +scrollX - 10;
			graphBounds.Y = safeAreaHeight - 185 + scrollY + 5;
			
            graph.SetLayoutBounds(shapeContainer, graphBounds);

			var shapeStructList = allShapePools[currentShapePoolIndex];
			foreach(var shapeStruct in shapeStructList)
            {
				var layoutBounds = graph.GetLayoutBounds(shapeStruct.Shape);

				double x = 0;
				double y = 0;
				switch (shapeStruct.ShapeType)
				{
					case ShapeType.Circle:
						x = 10;
						y = safeAreaHeight - 185 + 10;
						break;
					case ShapeType.CompositeTriangle:
						x = 95;
						y = safeAreaHeight - 185 + 10;
						break;
					case ShapeType.Trapezoid:
						x = 280;
						y = safeAreaHeight - 185 + 10;
						break;
					case ShapeType.LeftHalfCircle:
						x = 70;
						y = safeAreaHeight - 185 + 95 + 5;
						break;
					case ShapeType.RightHalfCircle:
						x = -20;
						y = safeAreaHeight - 185 + 95 + 5;
						break;
					case ShapeType.CompositeCircle:
						x = 140;
						y = safeAreaHeight - 185 + 95 + 5;
						break;
					case ShapeType.Triangle:
						x = 323;
						y = safeAreaHeight - 185 + 95 + 5;
						break;
					case ShapeType.Classic_Triangle1:
						x = 10;
						y = safeAreaHeight - 185 + 20;
						break;
					case ShapeType.Classic_Parallelogram2:
						x = 150;
						y = safeAreaHeight - 185 + 132;
						break;
					case ShapeType.Classic_Triangle3:
						x = 130;
						y = safeAreaHeight - 185 + 10;
						break;
					case ShapeType.Classic_Triangle4:
						x = 95;
						y = safeAreaHeight - 185+ 80;
						break;
					case ShapeType.Classic_Square5:
						x = 255;
						y = safeAreaHeight - 185 + 65;
						break;
					case ShapeType.Classic_Triangle6:
						x = 325;
						y = safeAreaHeight - 185 + 100;
						break;
					case ShapeType.Classic_Triangle7:
						x = 357;
						y = safeAreaHeight - 185 + 10 ;
						break;
				}
				// The slots are the same per-type values as in AddToShapePool. Only X and Y are
				// replaced; the width and height are kept.
				layoutBounds.X = x + scrollX -7;
				layoutBounds.Y = y + scrollY + 5;
				graph.SetLayoutBounds(shapeStruct.Shape, layoutBounds);
			}
	}

    /// <summary>
    /// Only writes the scroll position to the debug label.
    /// </summary>
    void ScrollView_Scrolled(Object sender, ScrolledEventArgs e)
    {
        debugLabel.Text = "ScrollX=" + e.ScrollX.ToString() + " ScrollY=" + e.ScrollY.ToString();
	}


	/// <summary>
	/// The tap is converted to the piece's centred coordinates, and a 2 by 2 square around it is
	/// intersected with the piece's paths at 2 decimal places; any overlap counts as a hit. Types
	/// outside the fourteen listed are never hit.
	/// </summary>
	private bool IsPointInShape(ShapeStruct shapeStruct, Point point)
    {
        var shape = shapeStruct.Shape;

        if (shapeStruct.ShapeType == ShapeType.Circle ||
			shapeStruct.ShapeType == ShapeType.CompositeTriangle ||
			shapeStruct.ShapeType == ShapeType.Trapezoid ||
			shapeStruct.ShapeType == ShapeType.LeftHalfCircle ||
			shapeStruct.ShapeType == ShapeType.RightHalfCircle ||
			shapeStruct.ShapeType == ShapeType.CompositeCircle ||
			shapeStruct.ShapeType == ShapeType.Triangle ||
			shapeStruct.ShapeType == ShapeType.Classic_Triangle1 ||
			shapeStruct.ShapeType == ShapeType.Classic_Parallelogram2 ||
			shapeStruct.ShapeType == ShapeType.Classic_Triangle3 ||
			shapeStruct.ShapeType == ShapeType.Classic_Triangle4 ||
			shapeStruct.ShapeType == ShapeType.Classic_Square5 ||
			shapeStruct.ShapeType == ShapeType.Classic_Triangle6 ||
            shapeStruct.ShapeType == ShapeType.Classic_Triangle7)
		{
			// The centre is shape.X and shape.Y plus half the piece size, matching the centred
			// paths.
			double shapePathX = point.X - (shape.X + shapeStruct.Width / 2);
			double shapePathY = point.Y - (shape.Y + shapeStruct.Height / 2);
			PathsD tapPath = new PathsD();
            double delta = 1;
			var pathToTest = Clipper.MakePath(new double[] { shapePathX - delta, shapePathY - delta,
						shapePathX + delta, shapePathY - delta,
						shapePathX + delta, shapePathY + delta,
						shapePathX - delta, shapePathY + delta});
			tapPath.Add(pathToTest);

            PathsD intersectionPath =
               Clipper.Intersect(shapeStruct.paths, tapPath, 
	                          Clipper2Lib.FillRule.NonZero, 2);


			return intersectionPath.Count != 0;
		}
		return false;
	}

	/// <summary>
	/// A line in the general form A*x + B*y + C = 0.
	/// </summary>
	private struct Line
	{
		public double A;
		public double B;
		public double C;
	}

	/// <summary>
	/// Builds the line through p1 and p2. When their X values differ by less than 1, it is treated
	/// as vertical at the average X (A 1, B 0). Otherwise it is y = k*x + (p1.Y - k*p1.X), stored
	/// as A = -k and B = 1. Points (0,0) and (2,4) give A = -2, B = 1, C = 0.
	/// </summary>
	private Line CalcLine(Point p1, Point p2)
	{
        Line line=new Line();
		if (Math.Abs(p2.X - p1.X) < 1)
		{
			line.A = 1;
			line.B = 0;
			line.C = -(p1.X + p2.X) / 2;
			return line;
		}
		double k = (p2.Y - p1.Y) / (p2.X - p1.X);
		line.A = -k;
		line.B = 1;
		line.C = k * p1.X - p1.Y;
		return line;
	}

	/// <summary>
	/// Returns the foot of the perpendicular from p3 to the infinite line through p1 and p2. For p1
	/// (0,0), p2 (10,10) and p3 (10,0): k is 1, a is 0 and c is 10, giving (5,5). A near-vertical
	/// line, with X values within 1, uses the average X and p3's Y.
	/// </summary>
	private PointD GetCrossPoint(PointD p1, PointD p2, PointD p3)
	{
		PointD resultPoint = new PointD();
		if (Math.Abs(p2.x - p1.x) < 1)
		{
			resultPoint.x = (p1.x + p2.x) / 2;
			resultPoint.y = p3.y;
			return resultPoint;
		}
		double k = (p1.y - p2.y) / (p1.x - p2.x);
		double a = p1.y - k*p1.x;
		double c = p3.x + k * p3.y;
		resultPoint.x = (c - k * a) / (k*k+1);
		resultPoint.y = k * resultPoint.x + a;
		return resultPoint;
    }

    /// <summary>
    /// Keeps the foot only when it lies inside the box spanned by p1 and p2 on both axes, which
    /// puts it on the segment; otherwise returns null.
    /// </summary>
    private PointD? GetCrossPointInLineSegment(PointD p1, PointD p2, PointD p3)
    {
        var crossPoint = GetCrossPoint(p1, p2, p3);
        if ((crossPoint.x >= p1.x && crossPoint.x <= p2.x) ||
			(crossPoint.x <= p1.x && crossPoint.x >= p2.x))
        {
            if ((crossPoint.y >= p1.y && crossPoint.y <= p2.y) ||
				(crossPoint.y <= p1.y && crossPoint.y >= p2.y))
            {
                return crossPoint;
            }
        }

        return null;
    }

	/// <summary>
	/// Reads the whole .tangram file for Name as UTF-8 JSON and rebuilds each piece with its type,
	/// colour, multiplier, position, rotation and flip. Selecting each piece along the way adds it
	/// to shapeInGraph and raises it, so later file entries end up on top. The selection is cleared
	/// at the end.
	/// </summary>
	void Load()
    {

        using var stream = File.OpenRead(Path.Combine(GraphData.DATA_FOLDER, Name + ".tangram"));
        var data = new byte[stream.Length];
        stream.Read(data, 0, (int)stream.Length);
        stream.Close();
        String jsonString = Encoding.UTF8.GetString(data);
        var graphData = GraphData.fromJson(jsonString);

        foreach (var shape in graphData.shapes)
        {
            // Multipliers below 1 are raised to 1.
            if (shape.Multiplier<1)
            {
                shape.Multiplier = 1;
            }
            ShapeStruct shapeStruct = new ShapeStruct(shape.Type, new SolidColorBrush(Color.FromRgba(shape.ColorRgbaHex)), shape.Multiplier);
            graph.Add(shapeStruct.Shape);

            CurrentShape = shapeStruct;
            graph.SetLayoutBounds(shapeStruct.Shape, new Rect(shape.X, shape.Y, shapeStruct.Width, shapeStruct.Height));
            // Rotation and flip are applied after the position, followed by Rotate, so the
            // collision paths match.
            shapeStruct.Shape.RotationX = shape.RotationX;
            shapeStruct.Shape.Rotation = shape.Rotation;
            shapeStruct.Rotate();
        }
        CurrentShape = null;
    }


    /// <summary>
    /// Returns the first board piece, in shapeInGraph order, that overlaps any other at its current
    /// place, or null when none do.
    /// </summary>
    ShapeStruct Validate()
    {
        foreach (var eachShapeStruct in shapeInGraph)
        {
			if (HasIntersect(eachShapeStruct, eachShapeStruct.Shape.X, eachShapeStruct.Shape.Y, 0,0))
			{
				return eachShapeStruct;
			}
		}
		return null;
	}

	/// <summary>
	/// Renames the saved design and its .svg, .black.svg and .png files. It requires a valid
	/// license; an unnamed design is saved instead, which prompts for a name.
	/// </summary>
	async void Rename(Object sender, EventArgs e)
    {
        if (!License.ValidateLicense())
        {
            await DisplayAlert(Util.LOC("Info"),
		Util.LOC("Non premium user can not rename your tangram file.")+Util.LOC("Please subscribe to unlock full features."), Util.LOC("OK"));
            return;
        }

		if (Name == null)
		{
            await Save();
			return;
		}

		char[] invalidChars = Path.GetInvalidFileNameChars();
		string newName = await DisplayPromptAsync(Util.LOC("Rename"), Util.LOC("Enter new name"), Util.LOC("OK"), Util.LOC("Cancel"), null, 100, null, Name);
        // Prompts again until the name is not blank and has no invalid file name character; Cancel
        // returns null and ends the rename. The prompt allows 100 characters and starts with the
        // current name.
        while (newName != null)
        {
            bool containsInvalidChars = false;
            if (newName.Trim()=="")
            {
                containsInvalidChars = true;
            } else
            {
                foreach (char c in newName)
                {
                    if (invalidChars.Contains(c))
                    {
                        containsInvalidChars = true;
                        break;
                    }
                }
            }
            if (!containsInvalidChars)
            {
                break;
            }
            
			newName = await DisplayPromptAsync(Util.LOC("Rename"), Util.LOC("Name is invalid. Try again."), Util.LOC("OK"), Util.LOC("Cancel"), null, 100, null, newName);

		}
		if (newName == null)
		{
			return;
		}
		// An unchanged name does nothing.
		if (newName == Name)
		{
			return;
		}
        // Files are moved to the name returned by Util.GenerateTangramFileName, which is not
        // necessarily the text that was typed.
        string uniqueName = Util.GenerateTangramFileName(newName);
		string oldName = Name;
		

		try
		{
			// The design file is moved first; when that fails the rename ends and the name stays.
			// Each companion file is then moved on its own, and failures are ignored, so a missing
			// svg or png does not stop the others.
			File.Move(Path.Combine(GraphData.DATA_FOLDER, oldName + ".tangram"), Path.Combine(GraphData.DATA_FOLDER, uniqueName + ".tangram"));
		}
        catch
        {
            return;
        }
        try
        {
            File.Move(Path.Combine(GraphData.DATA_FOLDER, oldName + ".svg"), Path.Combine(GraphData.DATA_FOLDER, uniqueName + ".svg"));
        }
        catch
        {
        }
        try
        {
            File.Move(Path.Combine(GraphData.DATA_FOLDER, oldName + ".black.svg"), Path.Combine(GraphData.DATA_FOLDER, uniqueName + ".black.svg"));
        }
        catch
        {
        }
        try
        {
            File.Move(Path.Combine(GraphData.DATA_FOLDER, oldName + ".png"), Path.Combine(GraphData.DATA_FOLDER, uniqueName + ".png"));
        }
        catch
        {
        }
        // The page and the queued action take the new name only once the design file has moved.
        Name = uniqueName;


		action.newName = uniqueName;
	}

	/// <summary>
	/// Button handler; the result of Save is discarded.
	/// </summary>
	async void Save(Object sender, EventArgs e)
	{
        await Save();
	}

	/// <summary>
	/// Returns true only when the files were written. Overlapping pieces are rejected first, with
	/// the first overlapping piece selected. Then the license is checked and an unnamed design is
	/// named. Finally the JSON, both SVGs and the PNG are written, and the page is marked saved.
	/// </summary>
	async Task<Boolean> Save()
	{
		ShapeStruct ss = Validate();
        if (ss != null)
        {
            await DisplayAlert(Util.LOC("Error"), Util.LOC("Objects are overlapped."), Util.LOC("OK"));
            CurrentShape = ss;
            return false;
        }

        if (!License.ValidateLicense())
		{
			await DisplayAlert(Util.LOC("Info"),
		Util.LOC("Non premium user can not save your tangram file.")+Util.LOC("Please subscribe to unlock full features."), Util.LOC("OK"));
            return false;
        }

		if (Name == null)
		{
			char[] invalidChars = Path.GetInvalidFileNameChars();
			string newName = await DisplayPromptAsync(Util.LOC("Save"), Util.LOC("Enter a name"), Util.LOC("OK"), Util.LOC("Cancel"), null, 100, null, "");
			while (newName != null)
			{
                bool containsInvalidChars = false;
				if (newName.Trim()=="")
                {
                    containsInvalidChars = true;
                }
                else
                {
                    foreach (char c in newName)
                    {
                        if (invalidChars.Contains(c))
                        {
                            containsInvalidChars = true;
                            break;
                        }
                    }
                }
                if (!containsInvalidChars)
				{
					break;
				}

				newName = await DisplayPromptAsync(Util.LOC("Save"), Util.LOC("Name is invalid. Try again."), Util.LOC("OK"), Util.LOC("Cancel"), null, 100, null, newName);
			}
			if (newName == null)
			{
				return false;
			}
			// The stored name comes from Util.GenerateTangramFileName and is also copied to the
			// queued action.
			Name = Util.GenerateTangramFileName(newName);
			action.name = Name;
		}

		GraphData graphData = GraphData.Construct(shapeInGraph);
		var jsonString = graphData.toJson();
        try
        {
            using var stream = File.OpenWrite(Path.Combine(GraphData.DATA_FOLDER, Name + ".tangram"));
            var data = Encoding.UTF8.GetBytes(jsonString);
            stream.Write(data, 0, data.Length);
            // File.OpenWrite does not truncate an existing file, so SetLength cuts off any bytes
            // left over from a longer previous save.
            stream.SetLength(data.Length);
            stream.Close();

            // Any exception from the write or the exports shows its message and returns false,
            // leaving the page unsaved.
            SaveSvg();
            SaveSvg(true);
            SaveIcon();
            Saved = true;
        }
        catch (Exception ex)
        {
            await DisplayAlert(Util.LOC("Error"), ex.Message, Util.LOC("OK"));
            return false;
        }
        return true;
    }

    /// <summary>
    /// Writes the PNG next to the design file through ImageViewer.SavePng.
    /// </summary>
    private void SaveIcon()
    {
		String pngPath = Path.Combine(GraphData.DATA_FOLDER, Name + ".png");
		ImageViewer.SavePng(Name, true, true, true,pngPath);
    }

    /// <summary>
    /// Draws every board piece into a 1280 by 1280 VectSharp page and crops it to a square around
    /// the union of the pieces. It saves the result as Name.svg, or as Name.black.svg with all
    /// pieces in black when useBlackColor is true.
    /// </summary>
    void SaveSvg(bool useBlackColor = false)
    {
        VectSharp.Page p = new VectSharp.Page(1280, 1280);

		VectSharp.Graphics graphics = p.Graphics;
        

		// The bounds start inverted, so on an empty board they stay that way and the full page is
		// kept below.
		double minX = 1280;
		double maxX = 0;
		double minY = 1280;
		double maxY = 0;
		PathsD unionPath = Union();
		foreach (var paths in unionPath)
		{
			foreach (var point in paths)
			{
				if (point.x < minX)
				{
					minX = point.x;
				}
				if (point.x > maxX)
				{
					maxX = point.x;
				}
				if (point.y < minY)
				{
					minY = point.y;
				}
				if (point.y > maxY)
				{
					maxY = point.y;
				}
			}
		}

        // Drawing a reversed copy puts the least recently selected piece first, so the most
        // recently selected piece ends on top.
        List<ShapeStruct> copyOfShapeInGraph = shapeInGraph.ToList();
        copyOfShapeInGraph.Reverse();
		foreach (var ss in copyOfShapeInGraph)
        {
            // Board position of the piece centre; every outline is drawn relative to it.
            double dX = ss.Shape.X + ss.Width / 2;
            double dY = ss.Shape.Y + ss.Height / 2;

            VectSharp.GraphicsPath gp = new VectSharp.GraphicsPath();
			Microsoft.Maui.Graphics.Color color = (ss.Shape.Fill as SolidColorBrush).Color;
            color.ToRgba(out byte r, out byte g, out byte b, out byte a);
            VectSharp.Colour vectColor = VectSharp.Colour.FromRgba(r, g, b, a);
            if (useBlackColor)
            {
                vectColor = VectSharp.Colours.Black;
            }
			switch (ss.ShapeType)
            {
				case ShapeType.Circle:
					// A circle of radius 32 times the multiplier.
					gp.Arc(new VectSharp.Point(dX, dY), 32 * ss.multiplier, 0, 2 * System.Math.PI);
                    break;
				case ShapeType.Triangle:
				case ShapeType.CompositeTriangle:
                case ShapeType.Trapezoid:
				case ShapeType.Classic_Triangle1:
				case ShapeType.Classic_Parallelogram2:
				case ShapeType.Classic_Triangle3:
				case ShapeType.Classic_Triangle4:
				case ShapeType.Classic_Square5:
				case ShapeType.Classic_Triangle6:
				case ShapeType.Classic_Triangle7:
					// Polygon types are drawn from their first collision path, already turned and
					// flipped by Rotate, and closed back to the first point.
					var path = ss.paths[0];
                    for (int i = 0; i < path.Count; i++)
                    {
                        PointD point = path[i];
                        if (i == 0)
                        {
							gp.MoveTo(dX + point.x, dY + point.y);
						}
                        else
                        {
							gp.LineTo(dX + point.x, dY + point.y);
						}
					}
					PointD lastPoint = path[0];
					gp.LineTo(dX + lastPoint.x, dY + lastPoint.y);
                    break;
				// Half circles are 180-degree arcs starting at rotation + 90 (left) or rotation -
				// 90 (right). A turned-over piece negates the angles.
				case ShapeType.LeftHalfCircle:
					if (ss.Shape.RotationX == 0)
					{
						gp.Arc(new VectSharp.Point(dX, dY), 32 * ss.multiplier, (ss.Shape.Rotation + 90) / 180 * System.Math.PI, (ss.Shape.Rotation + 270) / 180 * System.Math.PI);
					}
					if (ss.Shape.RotationX == 180)
					{
						gp.Arc(new VectSharp.Point(dX, dY), 32 * ss.multiplier, -(ss.Shape.Rotation + 90) / 180 * System.Math.PI, -(ss.Shape.Rotation + 270) / 180 * System.Math.PI);
					}
                    break;
				case ShapeType.RightHalfCircle:
					if (ss.Shape.RotationX == 0)
					{
						gp.Arc(new VectSharp.Point(dX, dY), 32 * ss.multiplier, (ss.Shape.Rotation - 90) / 180 * System.Math.PI, (ss.Shape.Rotation + 90) / 180 * System.Math.PI);
					}
					if (ss.Shape.RotationX == 180)
					{
						gp.Arc(new VectSharp.Point(dX, dY), 32 * ss.multiplier, -(ss.Shape.Rotation - 90) / 180 * System.Math.PI, -(ss.Shape.Rotation + 90) / 180 * System.Math.PI);
					}
					break;
				case ShapeType.CompositeCircle:
					double[] extraPoints;
					// Four corners at multiplier 1 are scaled, turned by the piece's Rotate
					// overload and moved to the centre. The outline is closed by a 180-degree arc
					// of radius 32 times the multiplier back to the first corner, drawn the other
					// way for a turned-over piece.
					extraPoints = new double[] { -64*Sqrt2, -32, 64 * (Sqrt2-1), -32, 64*Sqrt2, 32, -64*Sqrt2, 32 };
					for (int i = 0; i < extraPoints.Length; i++)
					{
						extraPoints[i] *= ss.multiplier;
					}
					ss.Rotate(extraPoints);

					for (int i = 0; i < extraPoints.Length; i += 2)
					{
						extraPoints[i] += dX;
						extraPoints[i + 1] += dY;
					}

					gp.MoveTo(extraPoints[0], extraPoints[1]);
					gp.LineTo(extraPoints[2], extraPoints[3]);
					gp.LineTo(extraPoints[4], extraPoints[5]);
					gp.LineTo(extraPoints[6], extraPoints[7]);

					bool reverseArc = false;
					if (ss.Shape.RotationX == 0)
					{
						reverseArc = false;
					}
					if (ss.Shape.RotationX == 180)
					{
						reverseArc= true;
					}
					gp.EllipticalArc(32 * ss.multiplier, 32 * ss.multiplier, System.Math.PI, true, reverseArc, new VectSharp.Point(extraPoints[0], extraPoints[1]));
					break;
			}
			// A thin stroke in the same colour is drawn under the fill.
			graphics.StrokePath(gp, new VectSharp.SolidColourBrush(vectColor), 0.25);
			graphics.FillPath(gp, new VectSharp.SolidColourBrush(vectColor));
		}
		// The crop square's side is the larger of the union's width and height plus a 10-unit
		// margin on each side, centred on the union's middle. Bounds x 100 to 300 and y 200 to 250
		// give side 220, centre (200, 225) and origin (90, 115). An empty board gives side 1280
		// centred at (640, 640), which is the whole page.
		double maxDelta = maxX - minX;
		if (maxY - minY > maxDelta)
		{
			maxDelta = maxY - minY;
		}
        if (maxDelta <= 0 )
        {
            maxDelta = 1280;
        } else
        {
            maxDelta += 2*10;
        }
		double centerX = (minX + maxX) / 2;
		double centerY = (minY + maxY) / 2;
		p.Crop(new VectSharp.Point(centerX-maxDelta/2,centerY-maxDelta/2), new VectSharp.Size(maxDelta, maxDelta), false);
		var svgPath = Path.Combine(GraphData.DATA_FOLDER, Name + ".svg");
        if (useBlackColor)
        {
			svgPath = Path.Combine(GraphData.DATA_FOLDER, Name + ".black.svg");
		}
		SVGContextInterpreter.SaveAsSVG(p, svgPath, SVGContextInterpreter.TextOptions.SubsetFonts);
	}

    /// <summary>
    /// When there are unsaved changes, saves first and stops if that fails; otherwise only the two
    /// SVGs are regenerated. The image viewer is then opened for the design.
    /// </summary>
    async void Export(Object sender, EventArgs e)
    {
        if (!Saved)
        {
            var result = await Save();
            if (!result)
            {
                return;
            }
        } else
        {
            SaveSvg();
            SaveSvg(true);
        }
        await Navigation.PushAsync(new ImageViewer(Name));
    }
    #endregion
    #endregion
}

using System;
using System.Windows;
using System.Windows.Media;

namespace NORSAVAN.Presentation.Extensions
{
	/// <summary>
	/// This little class extends any drawing context by three primitives:
	/// As WPF drawing contexts only have very few drawing methods according
	/// to the design goals of separation of notation and representation
	/// (even less than GDI+, which doesn't know DrawArrow, too), we must do
	/// ourselves helping with these extensions.
	/// Of course, these extensions are only minimalistic.
	/// </summary>
	public static class DrawingContextExtensions 
	{
		#region Member variables
		private const double ArrowWidth  = 4.0;
		private const double ArrowHeight = 14.0;
		#endregion

		#region DrawArrow
		/// <summary>
		/// First draws a line and then adds an optionally rotated arrow to this line.
		/// </summary>
		/// <param name="dc">This parameter is given automatically, when the method is 
		/// called upon the drawing context.</param>
		/// <param name="pen">The pen to draw the line and the arrow with.</param>
		/// <param name="start">Start point of line.</param>
		/// <param name="end">End point of line.</param>
		/// <param name="arrowPoint">This is the end point of the arrow. Normally,
		/// you would want this end point to coincide with the line's end point, but
		/// simply try it yourself.</param>
		/// <param name="angle">The angle by which this arrow is rotated.</param>
		/// <param name="filled">Is this arrow to be filled?</param>
		public static void DrawArrow(this DrawingContext dc, Pen pen, Point start, Point end,
		                             Point arrowPoint, double angle, bool filled)
		{
			// The line is drawn before any transform is pushed, so only the arrow head is rotated,
			// around arrowPoint.
			dc.DrawLine(pen, start, end);
			// Push and Pop are both guarded by the same angle test, so the stack stays balanced;
			// changing one test without the other would pop a transform pushed by the caller.
			if (angle != 0.0)
				dc.PushTransform(new RotateTransform(angle, arrowPoint.X, arrowPoint.Y));
			if (filled)
			{
				// The head points toward negative Y before rotation: the tip sits at arrowPoint,
				// the two base corners 4 to each side and 14 below it.
				LineSegment lineSegment1 = new LineSegment(new Point(arrowPoint.X - ArrowWidth, arrowPoint.Y + ArrowHeight), true);
				LineSegment lineSegment2 = new LineSegment(new Point(arrowPoint.X + ArrowWidth, arrowPoint.Y + ArrowHeight), true);
				LineSegment[] segmentCollection = new LineSegment[] {lineSegment1, lineSegment2};
				PathFigure figure = new PathFigure(arrowPoint, segmentCollection, true);
				PathGeometry geometry = new PathGeometry(new PathFigure[] { figure });
				// The triangle is filled with the pen's brush and has no outline pen, so it
				// matches the line colour.
				dc.DrawGeometry(pen.Brush, null, geometry);
			}
			else
			{
				// The unfilled head is just two strokes from the tip, giving an open "V" with the
				// same 4 by 14 size.
				dc.DrawLine(pen, arrowPoint, new Point(arrowPoint.X - ArrowWidth, arrowPoint.Y + ArrowHeight));
				dc.DrawLine(pen, arrowPoint, new Point(arrowPoint.X + ArrowWidth, arrowPoint.Y + ArrowHeight));
			}
			if (angle != 0.0)
				dc.Pop();
		}
		#endregion

		#region DrawRotatedText
		/// <summary>
		/// Draw one formatted text, rotated by the angle given in angle parameter.
		/// </summary>
		public static void DrawRotatedText(this DrawingContext dc, FormattedText text, 
			Point origin, double angle, Point center)
		{
			// The text is rotated around center, not around origin, so the two points can differ.
			dc.PushTransform(new RotateTransform(angle, center.X, center.Y));
			dc.DrawText(text, origin);
			dc.Pop();
		}
		#endregion

		#region InsertText
		/// <summary>
		/// Draws the desired text on specified position with angle
		/// </summary>
		/// <param name="dc">This parameter is given automatically, when the method is 
		/// called upon the drawing context.</param>
		/// <param name="text">The text to draw.</param>
		/// <param name="origin">Point where the text is supposed to be drawn.</param>
		/// <param name="angle">The angle by which the text is rotated.</param>
		public static void InsertText(this DrawingContext dc, FormattedText text,
		Point origin, double angle)
		{
			// Normalize angle
			if (angle < 0.0)
				angle += 360.0;

			// Keep text readable
			if (angle > 90.0 && angle < 270.0)
				angle -= 180;

			// Half the text size is used both to centre the text on origin and as the rotation
			// pivot, so the text turns around its own middle.
			double xCorrValue = text.Width / 2;
			double yCorrValue = text.Height / 2;

			TranslateTransform textTranslateTransform = new TranslateTransform();
			textTranslateTransform.X = origin.X - xCorrValue;
			textTranslateTransform.Y = origin.Y - yCorrValue;
			// The translate is pushed before the rotate, so the rotation pivot is in text-local
			// coordinates; swapping the order would rotate around a point near the canvas origin.
			dc.PushTransform(textTranslateTransform);

			dc.PushTransform(new RotateTransform(angle, xCorrValue, yCorrValue));
			dc.DrawText(text, new Point(0, 0));

			// Two pops match the two pushes above.
			dc.Pop();
			dc.Pop();
		}
		#endregion

		#region Correction methods
		/// <summary>
		/// Returns the radius only when an arrow offset is set; any non-zero offset, positive or
		/// negative, gives the full radius.
		/// </summary>
		public static double GetCenterOffsetValue(this double ArrowOffsetInternal, double CircleRadius)
		{
			if (ArrowOffsetInternal != 0.0)
			{
				return CircleRadius;
			}
			return 0.0;
		}
		#endregion Correction methods

		#region Geometric methods

		/// <summary>
		/// Gets the position of the specified FormattedText, so
		/// as to place it beside the middle of the vector.
		/// </summary>
		/// <param name="text">The FormattedText to place.</param>
		/// <param name="start">The origin of the vector.</param>
		/// <param name="end">The target of the vector.</param>
		/// <param name="LeftRightTextOffset">The offset along the vector.</param>
		/// <param name="TopBottomTextOffset">The offset orthogonal to the vector.</param>
		/// <returns>Position of the FormattedText.</returns>
		public static Point GetTextPositionOnArrow(
			this FormattedText text, Point start, Point end,
			double LeftRightTextOffset, double TopBottomTextOffset)
		{
			// First create the medium point on the vector
			double initialAngle = GetAngle(start, end);
			// The midpoint is first moved LeftRightTextOffset along the vector; the angle is in
			// radians, hence the true flag.
			Point textPosition = GetPointOnDirection(new Point(
				(end.X+start.X) / 2, (end.Y+start.Y) / 2
				), initialAngle, LeftRightTextOffset, true);

			// shift this by 90 degrees (orthogonal)
			initialAngle += (Math.PI) / 2;
			// After the quarter turn, angles strictly between 0 and pi point downward in screen
			// coordinates; adding pi flips them upward, so the text always sits on the same side
			// of the arrow.
			if (initialAngle > 0 && initialAngle < Math.PI)
				initialAngle += Math.PI;

			// Half the text height is added so the text edge, not its centre, lies at the
			// requested distance.
			return GetPointOnDirection(textPosition, initialAngle, TopBottomTextOffset + (text.Height / 2), true);
		}

		public static Point GetTextPositionOnArrowDirection(
			this FormattedText text, Point start, Point end, Point center, Point? center2, double SmallHorizontalTextOffset, double SmallVerticalTextOffset)
		{
			// First create the medium point on the vector
			Point textPosition = new Point(
				(start.X + end.X) / 2,
				(start.Y + end.Y) / 2
			);

			// Now calculate the length of the vector
			double length =
				Math.Sqrt(
					(start.X - end.X) *
					(start.X - end.X) +
					(start.Y - end.Y) *
					(start.Y - end.Y)
				);

			// Now calculate in which direction the text should be placed
			double initialAngle;
			// The direction runs from center2 when given, otherwise from center, outward through
			// the midpoint.
			if (center2 != null)
				initialAngle = GetAngle((Point)center2, textPosition);
			else
				initialAngle = GetAngle(center, textPosition);

			// Example: vector length 20, text width 30, horizontal offset 5 gives a shift of 5 +
			// 15 + 10 = 30 from the midpoint.
			Point textPosition1 = GetPointOnDirection(textPosition, initialAngle,
				SmallHorizontalTextOffset + text.Width / 2 + length / 2, true);

			// shift this by 90 degrees (orthogonal)
			initialAngle += (Math.PI) / 2;

			// Now the text should start precisely from textPosition in the direction
			return GetPointOnDirection(textPosition1, initialAngle, SmallVerticalTextOffset, true);
		}

		/// <summary>
		/// Gets the angle for the direction from origin to target.
		/// </summary>
		/// <param name="start">The origin point.</param>
		/// <param name="end">The target point.</param>
		/// <returns>Angle of the direction of the vector between start and end,
		/// in rad</returns>
		public static double GetAngle(Point start, Point end)
		{
			// Result is in radians, in the range -pi to pi, with Y growing downward as on screen.
			double x1 = end.X - start.X;
			double y1 = end.Y - start.Y;
			// A vertical vector is handled apart; a zero-length vector (0,0) falls here too and
			// returns -pi/2.
			if (x1 == 0)
			{
				// Small positive dy up to 0.001 counts as upward, so nearly horizontal vectors get
				// a negative angle.
				if (y1 <= 0.001)
					return -Math.PI / 2;
				else
					return Math.PI / 2;
			}
			else
				if (y1 <= 0.001)
					return -Math.Acos(x1/Math.Sqrt(x1*x1+y1*y1));
				else
					return Math.Acos(x1/Math.Sqrt(x1*x1+y1*y1));
		}

		/// <summary>
		/// Angle is in degrees unless radian is true; a zero length returns start unchanged.
		/// </summary>
		public static Point GetPointOnDirection(this Point start, double angle, double length, bool radian = false)
		{		
			if (length == 0.0) return start;
			else if (!radian)
			{
				return new Point (
					start.X + length * Math.Cos(angle / 180 * Math.PI),
					start.Y + length * Math.Sin(angle / 180 * Math.PI));
			}
			else
			{
				return new Point (
					start.X + length * Math.Cos(angle),
					start.Y + length * Math.Sin(angle));
			}
		}

		#endregion Geometric methods
	}
}

/*
 * Draws an aperture icon as a vector control: a circle outline plus six curved blades, stroked
 * with the Foreground brush. Measure reserves a Size-by-Size square, and Render passes the shorter
 * side of the bounds, capped at Size, into the static Draw routine.
 */
using System;
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
namespace TalnoVel.Windows.Controls;
public sealed class CameraApertureSymbol : TemplatedControl{
 public static readonly StyledProperty<double> SizeProperty=AvaloniaProperty.Register<CameraApertureSymbol,double>(nameof(Size),14);
 public double Size{get=>GetValue(SizeProperty);set=>SetValue(SizeProperty,value);}
 /// <summary>
 /// Changing Size re-runs measure and render, while a Foreground change only redraws.
 /// </summary>
 static CameraApertureSymbol(){AffectsMeasure<CameraApertureSymbol>(SizeProperty);AffectsRender<CameraApertureSymbol>(SizeProperty,ForegroundProperty);}
 protected override Size MeasureOverride(Size availableSize){return new Size(Size,Size);} 
 /// <summary>
 /// One unit comes off the diameter to leave room for the 1-pixel stroke, and nothing is drawn
 /// without a Foreground.
 /// </summary>
 public override void Render(DrawingContext context){base.Render(context);if(Foreground is null)return;Draw(context,Bounds.Center,Math.Min(Size,Math.Min(Bounds.Width,Bounds.Height))-1,new Pen(Foreground,1));}
 /// <summary>
 /// Each blade runs from a rim point to an inner ring at 0.24 of the size, one sixth turn ahead. It
 /// then curves to the next inner point along a quadratic Bézier whose control sits at 0.28, half a
 /// step further, drawn as 12 straight segments.
 /// </summary>
 internal static void Draw(DrawingContext context,Point center,double size,Pen pen){if(size<=0)return;context.DrawEllipse(null,pen,center,size/2,size/2);for(int i=0;i<6;i++){double angle=i*Math.PI/3-Math.PI/2,next=angle+Math.PI/3;Point outer=center+new Vector(Math.Cos(angle)*size/2,Math.Sin(angle)*size/2),inner=center+new Vector(Math.Cos(next)*size*0.24,Math.Sin(next)*size*0.24);context.DrawLine(pen,outer,inner);double a2=next+Math.PI/3;Point other=center+new Vector(Math.Cos(a2)*size*0.24,Math.Sin(a2)*size*0.24);Point control=center+new Vector(Math.Cos(next+Math.PI/6)*size*0.28,Math.Sin(next+Math.PI/6)*size*0.28);Point prev=inner;for(int s=1;s<=12;s++){double t=s/12.0,m=1-t;Point cur=new(m*m*inner.X+2*m*t*control.X+t*t*other.X,m*m*inner.Y+2*m*t*control.Y+t*t*other.Y);context.DrawLine(pen,prev,cur);prev=cur;}}}
}

/*
 * Renders a small lens preview into an Avalonia bitmap with SkiaSharp: a rounded dark tile, a
 * 3-by-3 guide grid, and decorations picked by the lens id. The depth value affects only
 * tilt_shift. Drawing happens at three times the requested size, and the result is encoded as PNG
 * and decoded into the returned Bitmap.
 */
using System;
using Avalonia.Media.Imaging;
using SkiaSharp;
namespace TalnoVel.Windows.Controls;
internal static class CameraLensCanvas{
 /// <summary>
 /// Sizes are floored at 1, so 100×60 yields a 300×180 pixel surface. For fisheye each grid line
 /// becomes a quadratic curve whose control is pushed 2.6 times farther from the centre, so the
 /// line at x=25 on a width of 100 bends through x=-15.
 /// </summary>
 internal static Bitmap Draw(double width,double height,string? id,string? depth,SKColor accent){float w=(float)Math.Max(1,width),h=(float)Math.Max(1,height);using var surface=SKSurface.Create(new SKImageInfo((int)Math.Ceiling(w*3),(int)Math.Ceiling(h*3),SKColorType.Rgba8888,SKAlphaType.Premul));var c=surface.Canvas;c.Scale(3);c.Clear(SKColors.Transparent);using(var clip=new SKPath()){clip.AddRoundRect(new SKRect(0,0,w,h),4,4);c.ClipPath(clip);} c.DrawColor(new(26,26,26),SKBlendMode.Src);using var grid=new SKPath();for(int i=1;i<=3;i++){float x=w*i/4,y=h*i/4;grid.MoveTo(x,0);if(id=="fisheye")grid.QuadTo(w/2+(x-w/2)*2.6f,h/2,x,h);else grid.LineTo(x,h);grid.MoveTo(0,y);if(id=="fisheye")grid.QuadTo(w/2,h/2+(y-h/2)*2.6f,w,y);else grid.LineTo(w,y);}float ga=id==null?.13f:.32f;
 // Tilt-shift draws the grid blurred, then redraws it sharp only inside a slanted band. With
 // deep_focus or no depth it falls through to the plain grid.
 if(id=="vintage_glass")DrawGrid(c,grid,ga*.8f,1,1.2f);else if(id=="tilt_shift"&&depth is not null&&depth!="deep_focus"){DrawGrid(c,grid,ga,1.2f,depth=="medium_depth"?1.2f:2.5f);c.Save();using(var band=new SKPath()){band.MoveTo(0,h*.44f);band.LineTo(w,h*.16f);band.LineTo(w,h*.56f);band.LineTo(0,h*.84f);band.Close();c.ClipPath(band);}DrawGrid(c,grid,.65f,1,0);c.Restore();}else DrawGrid(c,grid,ga,id=="fisheye"?1.2f:.8f,0);
 if(id=="tilt_shift"){using var effect=SKPathEffect.CreateDash([4,2],0);using var focus=new SKPaint{IsAntialias=true,Color=accent,Style=SKPaintStyle.Stroke,StrokeWidth=2,PathEffect=effect};c.DrawLine(4,h*.64f,w-4,h*.36f,focus);}
 // Anamorphic bokeh are ovals 0.4 as wide as they are tall, and the accent streak gets a blurred,
 // wider pass at 70% alpha beneath the crisp line.
 if(id=="anamorphic"){using var fill=new SKPaint{IsAntialias=true,Color=new(255,204,115,217)};foreach(var(x,y,s)in new[]{(.24f,.32f,.11f),(.73f,.74f,.15f)}){float diameter=h*s;c.DrawOval(w*x,h*y,diameter*.4f,diameter,fill);}float lensX=w*.65f,lensY=h*.33f;using var halo=SKImageFilter.CreateBlur(2.5f,2.5f);using var glow=new SKPaint{IsAntialias=true,Color=accent.WithAlpha((byte)Math.Round(accent.Alpha*.7)),Style=SKPaintStyle.Stroke,StrokeWidth=5,ImageFilter=halo};c.DrawLine(2,lensY,w-2,lensY,glow);using var stroke=new SKPaint{IsAntialias=true,Color=accent,Style=SKPaintStyle.Stroke,StrokeWidth=1.2f};c.DrawLine(2,lensY,w-2,lensY,stroke);using var centerDot=new SKPaint{IsAntialias=true,Color=SKColors.White};c.DrawCircle(lensX,lensY,2,centerDot);}
 // Vintage glass puts a blurred halo under each bokeh circle and uses a fainter fill. With no id,
 // a white bar marks the centre instead.
 if(id is "clean_spherical" or "vintage_glass")foreach(var(x,y,s)in new[]{(.26f,.3f,.10f),(.75f,.67f,.14f)}){float diameter=h*s;if(id=="vintage_glass"){using var halo=SKImageFilter.CreateBlur(Math.Max(2,diameter*.8f),Math.Max(2,diameter*.8f));using var glow=new SKPaint{IsAntialias=true,Color=new(255,217,153,179),ImageFilter=halo};c.DrawCircle(w*x,h*y,diameter,glow);}using var bokeh=new SKPaint{IsAntialias=true,Color=new(255,217,153,(byte)(id=="vintage_glass"?166:242))};c.DrawCircle(w*x,h*y,diameter,bokeh);}
 else if(id==null){float r=Math.Min(w,h)*.2f;using var cross=new SKPaint{IsAntialias=true,Color=new(255,255,255,140),Style=SKPaintStyle.Stroke,StrokeWidth=2};c.DrawLine(w/2-r,h/2,w/2+r,h/2,cross);}using var image=surface.Snapshot();using var data=image.Encode(SKEncodedImageFormat.Png,100);using var stream=data.AsStream();return new Bitmap(stream);}
 /// <summary>
 /// Alpha is a 0–1 fraction scaled to a byte, and a blur of zero means no filter.
 /// </summary>
 private static void DrawGrid(SKCanvas canvas,SKPath grid,float alpha,float width,float blur){using var filter=blur>0?SKImageFilter.CreateBlur(blur,blur):null;using var paint=new SKPaint{IsAntialias=true,Color=new(255,255,255,(byte)Math.Round(255*alpha)),Style=SKPaintStyle.Stroke,StrokeWidth=width,ImageFilter=filter};canvas.DrawPath(grid,paint);}
}

/*
 * Modal dialog that edits the crop of CropLayer, a copy made from the given layer, for the caller
 * to read back when the result is OK. Dragging the preview pans CropX and CropY within 0 to 1, and
 * the slider sets CropZoom; each change repaints through Painter.Crop.
 */
namespace SlideStudio;

internal sealed class CropDialog:Form
{
    public Layer CropLayer{get;}
    public CropDialog(Layer layer,Image image)
    {
        CropLayer=layer.Copy();
        Ui.FormStyle(this);Text="Adjust picture crop";ClientSize=new Size(640,470);MinimumSize=new Size(420,340);
        var g=Ui.Grid(1);g.Padding=new Padding(14);Controls.Add(g);
        Ui.Row(g,Ui.Label("Drag the picture to reposition it."),32);
        var view=new PictureBox{Dock=DockStyle.Fill,BackColor=Ui.Dark,Cursor=Cursors.SizeAll};
        Ui.Row(g,view);
        // The layer's aspect is fitted inside the view, inset 6 px per side; Math.Max keeps the
        // box at least 1 px when the view is tiny.
        RectangleF Dest()=>Painter.Fit(layer.W,layer.H,new RectangleF(6,6,Math.Max(1,view.Width-12),Math.Max(1,view.Height-12)));
        view.Paint+=(_,e)=>{var d=Dest();e.Graphics.InterpolationMode=System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;e.Graphics.DrawImage(image,d,Painter.Crop(image,CropLayer),GraphicsUnit.Pixel);using var pen=new Pen(Ui.Mint);e.Graphics.DrawRectangle(pen,d.X,d.Y,d.Width,d.Height);};
        Point anchor=default;float initialX=0,initialY=0;
        // Offsets are measured from the press point, not accumulated per move. The control captures
        // the mouse on any press, so a press off the picture releases it and starts no drag.
        view.MouseDown+=(_,e)=>{if(e.Button!=MouseButtons.Left||!Dest().Contains(e.Location)){view.Capture=false;return;}anchor=e.Location;initialX=CropLayer.CropX;initialY=CropLayer.CropY;view.Capture=true;};
        view.MouseMove+=(_,e)=>{if(!view.Capture||e.Button!=MouseButtons.Left)return;var d=Dest();var crop=Painter.Crop(image,CropLayer);
            // Pointer pixels become source pixels via crop.Width/d.Width, then a fraction of the
            // slack. With image 1000, crop 500 and d 250, a 50 px drag right gives
            // 50*500/(250*500), lowering CropX by 0.2. Axes with under .01 px of slack are
            // skipped, avoiding division by near zero.
            if(image.Width-crop.Width>.01f)CropLayer.CropX=Math.Clamp(initialX-(e.X-anchor.X)*crop.Width/(d.Width*(image.Width-crop.Width)),0,1);
            if(image.Height-crop.Height>.01f)CropLayer.CropY=Math.Clamp(initialY-(e.Y-anchor.Y)*crop.Height/(d.Height*(image.Height-crop.Height)),0,1);
            view.Invalidate();};
        view.MouseUp+=(_,_)=>view.Capture=false;
        // Slider positions 100 to 500 map to zoom 1.0 to 5.0.
        var zoom=new TrackBar{Dock=DockStyle.Fill,Minimum=100,Maximum=500,TickStyle=TickStyle.None,Value=(int)Math.Round(100*CropLayer.CropZoom)};
        zoom.ValueChanged+=(_,_)=>{CropLayer.CropZoom=zoom.Value/100f;view.Invalidate();};
        Ui.Row(g,Ui.Strip((Ui.Label("Zoom",9.5f),50),(zoom,0)),43);
        var cancel=Ui.Button("Cancel",()=>DialogResult=DialogResult.Cancel);var apply=Ui.Button("Apply crop",()=>DialogResult=DialogResult.OK,true);
        // Enter applies and Esc cancels.
        Ui.Row(g,Ui.Strip((new Panel(),0),(cancel,95),(apply,115)),38);CancelButton=cancel;AcceptButton=apply;
    }
}

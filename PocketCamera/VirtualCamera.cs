/*
 * Publishes bitmaps as virtual webcam frames through the Unity Capture named shared memory, mutex
 * and "sent" event. Write letterboxes any other size or format into a reused 1920x1080 buffer. It
 * then copies the pixels under the mutex, fills in the header and signals the reader.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO.MemoryMappedFiles;
using System.Threading;
namespace PocketCamera {
/// <summary>Writes 1920x1080 frames into the Unity Capture shared memory.</summary>
internal sealed class VirtualCamera:IDisposable {
    const int Width=1920,Height=1080,Capacity=66355200;
    readonly Mutex mutex;readonly EventWaitHandle want,sent;readonly MemoryMappedFile file;readonly MemoryMappedViewAccessor view;
    readonly Bitmap scaled=new Bitmap(Width,Height,PixelFormat.Format32bppArgb);
    public VirtualCamera(){
        mutex=new Mutex(false,"UnityCapture_Mutx");
        want=new EventWaitHandle(false,EventResetMode.AutoReset,"UnityCapture_Want");
        sent=new EventWaitHandle(false,EventResetMode.AutoReset,"UnityCapture_Sent");
        file=MemoryMappedFile.CreateOrOpen("UnityCapture_Data",Capacity+36L,MemoryMappedFileAccess.ReadWrite);
        // Offset 0 holds the buffer capacity; the header fields follow, and pixels start at byte
        // 32.
        view=file.CreateViewAccessor();view.Write(0,Capacity);
    }
    public unsafe bool Write(Bitmap bitmap){
        Bitmap source=bitmap; Graphics graphics;
        if(bitmap.Width!=Width||bitmap.Height!=Height||bitmap.PixelFormat!=PixelFormat.Format32bppArgb){
            graphics=Graphics.FromImage(scaled);try{graphics.Clear(Color.Black);graphics.InterpolationMode=System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                // Scales to fit and centres the image: 1280x1024 gives fit 1.0546875, so it is
                // drawn at 1350x1080 with x offset 285.
                float fit=Math.Min(Width/(float)bitmap.Width,Height/(float)bitmap.Height); int w=(int)(bitmap.Width*fit),h=(int)(bitmap.Height*fit);
                graphics.DrawImage(bitmap,(Width-w)/2,(Height-h)/2,w,h);}finally{graphics.Dispose();} source=scaled;
        }
        var data=source.LockBits(new Rectangle(0,0,Width,Height),ImageLockMode.ReadOnly,PixelFormat.Format32bppArgb);
        bool locked=false; byte* pointer=null;
        // Gives up after 20 ms without signalling; an abandoned mutex is still owned, so it is
        // used.
        try{ try{locked=mutex.WaitOne(20);}catch(AbandonedMutexException){locked=true;} if(!locked)return false;
            view.SafeMemoryMappedViewHandle.AcquirePointer(ref pointer); byte* output=pointer+view.PointerOffset+32;
            // Rows are written bottom-up: output row y reads source row 1079-y.
            for(int y=0;y<Height;y++){ uint* input=(uint*)((IntPtr)data.Scan0+(Height-1-y)*data.Stride); uint* line=(uint*)(output+y*Width*4);
                // Swaps red and blue and keeps alpha and green: 0xAARRGGBB becomes 0xAABBGGRR.
                for(int x=0;x<Width;x++){ uint p=input[x]; line[x]=(p&0xFF00FF00U)|((p&0x00FF0000U)>>16)|((p&0x000000FFU)<<16); }
            }
            view.Write(4,Width);view.Write(8,Height);view.Write(12,Width);view.Write(16,0);view.Write(20,1);view.Write(24,0);view.Write(28,15*100);
        }finally{ if(pointer!=null)view.SafeMemoryMappedViewHandle.ReleasePointer(); if(locked)mutex.ReleaseMutex(); source.UnlockBits(data);}
        sent.Set();return true;
    }
    public void Dispose(){scaled.Dispose();view.Dispose();file.Dispose();sent.Dispose();want.Dispose();mutex.Dispose();}
}
}

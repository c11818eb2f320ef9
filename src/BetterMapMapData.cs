/*
 * Parses a saved minimap blob, either private or shared, into pin rows, recording where each pin's
 * type int sits so it can be rewritten in place. An optional trailer of per-pin category metadata
 * is split off first and must hold one entry per pin. Translate maps each categorized row to a
 * game pin type through the caller's function. Only if some type changes does it rebuild the blob:
 * it recompresses version 7+ private bodies, keeps their trailing bytes and re-appends the
 * metadata. Unchanged input comes back as the same array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
namespace RenneVio {
internal sealed class BetterMapMapData {
    /// <summary>
    /// The trailer is the metadata package followed by its byte length and Magic, which fill the
    /// last eight bytes; version 2 adds a Legacy flag to each entry.
    /// </summary>
    const int Magic=0x444E4D50; const int MetadataVersion=2;
    readonly byte[] input,body;readonly int version,nativeLength,tailStart;readonly bool shared;
    internal bool HasMetadata{get;private set;}
    internal readonly List<Row> Rows=new List<Row>();
    internal BetterMapMapData(byte[] input,bool shared,bool ignoreMetadata=false){
        this.input=input;this.shared=shared;nativeLength=input.Length;
        var metadata=ignoreMetadata?null:ReadMetadata(input,out nativeLength);HasMetadata=metadata!=null;
        var hold=new ZPackage(input);version=hold.ReadInt();
        // Shared blobs accept versions 1 to 3, private ones 1 to 8.
        if(version<1||version>(shared?3:8))throw new NotSupportedException("Unsupported native map version "+version);
        // Private version 7+ nests a compressed body, older private data holds the rest as raw
        // bytes, and shared data is parsed in place.
        var pack=shared?hold:(version>=7?hold.ReadCompressedPackage():new ZPackage(hold.ReadByteArray(nativeLength-4)));
        body=shared?input:pack.GetArray();
        // tailStart marks the bytes after the compressed body, which NativeWithMetadata copies
        // back unchanged.
        tailStart=hold.GetPos();
        int total=shared?nativeLength:pack.Size(),explored=pack.ReadInt();
        // Private maps store a side length. For example, 100 means 10,000 tiles, which take 20,000
        // bytes from version 5 on; checked turns overflow into OverflowException.
        int tiles=shared?explored:checked(explored*explored);
        int exploreBytes=checked(tiles*(!shared&&version>=5?2:1));
        int exploreEnd=checked(pack.GetPos()+exploreBytes);if(tiles<0||exploreEnd>total)throw new InvalidDataException("Map exploration length exceeds its body.");
        pack.SetPos(exploreEnd);
        if(version>=2){
            // Seventeen bytes is the smallest pin: a one-byte empty name, a twelve-byte position
            // and a four-byte type. Counts that cannot fit the remaining body are rejected.
            int count=pack.ReadInt();if(count<0||count>(total-pack.GetPos())/17)throw new InvalidDataException("Invalid native pin count.");
            // Shared pins lead with the owner, while private ones carry it after the checked flag
            // from version 6. Author strings exist from shared version 3 and private version 8.
            for(int i=0;i<count;i++){var p=new Row();if(shared)p.Owner=pack.ReadLong();p.Name=pack.ReadString();p.Position=pack.ReadVector3();p.TypeOffset=pack.GetPos();p.Type=pack.ReadInt();if(shared||version>=3)p.Checked=pack.ReadBool();if(!shared&&version>=6)p.Owner=pack.ReadLong();if(shared&&version>=3||!shared&&version>=8)p.Author=pack.ReadString();Rows.Add(p);}
        }
        // Metadata is positional: entry i belongs to native pin i.
        if(metadata!=null){if(metadata.Length!=Rows.Count)throw new InvalidDataException("BetterMap metadata pin count disagrees with the native body.");
            for(int i=0;i<Rows.Count;i++)Rows[i].Identity=metadata[i];}
    }
    internal byte[] Translate(Func<int,Minimap.PinType?> typeFor){
        byte[] edited=null;
        // Rows without a category, and categories the function maps to null, are left alone.
        foreach(var r in Rows)if(r.Identity.Category>=0){Minimap.PinType? t=typeFor(r.Identity.Category);if(!t.HasValue)continue;int v=(int)t.Value;
            // The body is copied only on the first change, excluding any shared trailer via
            // nativeLength, and updating r.Type keeps the row in step with the new bytes.
            if(v!=r.Type){if(edited==null)edited=Slice(body,0,shared?nativeLength:body.Length);Array.Copy(BitConverter.GetBytes(v),0,edited,r.TypeOffset,4);r.Type=v;}}
        return edited==null?input:NativeWithMetadata(edited);
    }
    /// <summary>
    /// Older private versions are the version int followed directly by the raw body, and metadata
    /// is re-appended only if the input carried it.
    /// </summary>
    byte[] NativeWithMetadata(byte[] payload){byte[] native;if(shared)native=payload;else{var p=new ZPackage();p.Write(version);if(version>=7){p.WriteCompressed(new ZPackage(payload));native=Join(p.GetArray(),Slice(input,tailStart,nativeLength-tailStart));}else native=Join(p.GetArray(),payload);}return HasMetadata?Append(native,Rows.Select(r=>r.Identity).ToArray()):native;}
    internal static byte[] Append(byte[] native,Identity[] identities){var meta=new ZPackage();meta.Write(MetadataVersion);meta.Write(identities.Length);
        // Each entry must be -1 or 0 to 10; Automatic requires a category; Legacy requires -1
        // without Automatic. Any violation aborts the whole append.
        foreach(var id in identities){if((id.Category!=-1&&!BetterMapAccess.SerializableCategory(id.Category))||(id.Automatic&&id.Category<0)||(id.Legacy&&(id.Category>=0||id.Automatic)))throw new InvalidDataException("Invalid category metadata.");meta.Write(id.Category);meta.Write(id.Automatic);meta.Write(id.Legacy);}
        var array=meta.GetArray();var atEnd=new ZPackage();atEnd.Write(array.Length);atEnd.Write(Magic);return Join(native,array,atEnd.GetArray());}
    static Identity[] ReadMetadata(byte[] input,out int nativeLength){nativeLength=input.Length;if(input.Length<8||BitConverter.ToInt32(input,input.Length-4)!=Magic)return null;
        // The length must cover the eight-byte version and count header and leave at least four
        // native bytes before the trailer.
        int length=BitConverter.ToInt32(input,input.Length-8);if(length<8||length>input.Length-12)throw new InvalidDataException("Invalid BetterMap metadata length.");
        // Entries take five bytes in version 1 and six in version 2, so the length must match
        // exactly. For example, three version 2 entries need 8 + 18 = 26 bytes; long arithmetic
        // keeps a huge count from overflowing.
        var p=new ZPackage(Slice(input,input.Length-8-length,length));int version=p.ReadInt();if(version!=1&&version!=2)throw new NotSupportedException("Unsupported BetterMap pin metadata version.");int c=p.ReadInt();if(c<0||8L+(version==1?5L:6L)*c!=length)throw new InvalidDataException("Invalid BetterMap metadata count.");
        // Version 1 entries have no Legacy byte and read as false; the same rules as Append apply.
        var result=new Identity[c];for(int i=0;i<c;i++){int category=p.ReadInt();bool automatic=p.ReadBool();bool legacy=version>=2&&p.ReadBool();if((category!=-1&&!BetterMapAccess.SerializableCategory(category))||(automatic&&category<0)||(legacy&&category>=0|automatic))throw new InvalidDataException("Invalid BetterMap category metadata.");result[i]=new Identity(category,automatic,legacy);}nativeLength=input.Length-8-length;return result;}
    static byte[] Slice(byte[] source,int start,int length){var r=new byte[length];Buffer.BlockCopy(source,start,r,0,length);return r;}
    static byte[] Join(params byte[][] parts){var r=new byte[parts.Sum(p=>p.Length)];int offset=0;foreach(var part in parts){Array.Copy(part,0,r,offset,part.Length);offset+=part.Length;}return r;}
    /// <summary>
    /// A category of -1 means none, and the two-argument constructor leaves Legacy false.
    /// </summary>
    internal sealed class Identity{internal int Category;internal bool Automatic;internal bool Legacy;internal Identity(int category,bool automatic):this(category,automatic,false){}internal Identity(int category,bool automatic,bool legacy){Category=category;Automatic=automatic;Legacy=legacy;}}
    internal sealed class Row{internal Vector3 Position;internal int Type,TypeOffset;internal long Owner;internal bool Checked;internal string Name="",Author="";internal Identity Identity=new Identity(-1,false);
        /// <summary>
        /// Compares a live pin with a saved row field by field; a row whose type lies outside 0 to
        /// slots-1 also matches an Icon3 pin.
        /// </summary>
        internal bool Matches(Minimap.PinData pin,string author,int slots)=>pin.m_pos==Position&&((int)pin.m_type==Type||((Type<0||Type>=slots)&&pin.m_type==Minimap.PinType.Icon3))&&pin.m_ownerID==Owner&&pin.m_checked==Checked&&pin.m_name==Name&&author==Author;}
}
}

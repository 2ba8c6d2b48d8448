/*
 * Keeps a local SQLite cache of markers, their comments and a log of marker operations waiting to
 * be sent. OperationExec applies an operation locally before it goes out. It either leaves the
 * change in memory when logMemAdd accepts it, or writes the marker row, comments and a log entry
 * in one committed transaction. OperationComplete later handles the outcome: on success it removes
 * the log entry, on failure it restores local state or records errors, and in most paths it
 * deletes the log row. All database work runs through try_transaction_commit or
 * try_transaction_rollback, which lock the shared connection and only finish transactions they
 * began themselves. initDB creates the schema and the parameter values that validateDB later
 * checks.
 */
using amazon;using amazon.lib;using SQLite;using System;using System.Collections.Generic;using System.Diagnostics;using System.IO;using System.Linq;using System.Text;using System.Text.RegularExpressions;using System.Threading.Tasks;using vim;using Microsoft.IO;using System.Runtime.CompilerServices;using System.Security.Cryptography;
namespace vim{public partial class MarkerAPI{public partial class Cache{

/// <summary>
/// Writes one operation as up to three rows sharing one id: the searchable dbMarkerLog row, the
/// serialized operation in dbMarkerLogBody, and a dbMarkerLogOnline row when the source counts as
/// online.
/// </summary>
void logAdd(SQLite.SQLiteConnection dbc,SMarkerOperation op){
// With UseLog off nothing is written and no log-change notification is posted.
if(!UseLog)return;

dbMarkerLog log=new dbMarkerLog(){code=(int)op.code,guid=op.in_marker.guid};

switch(op.code){
case SMarkerOperation.Code.Change:log.uploading_fields=(long)op.uploading_fields;break;
case SMarkerOperation.Code.AddComments:
	if((op.in_comments!=null)){
	int len=op.in_comments.Count;
	if(len>0){
	log.comments_count=len;
	// GUIDs are packed as consecutive 16-byte blocks; three comments give a 48-byte array with the
	// second GUID at offset 16. A null or empty list leaves comments_count and comment_guids
	// unset.
	byte[] buff=new byte[16*len];
	for(int i=0;i<len;i++){
	byte[] b=op.in_comments[i].GUID.ToByteArray();
	Array.Copy(b,0,buff,i*16,16);
	}
	log.comment_guids=buff;
	}
	}
	break;
case SMarkerOperation.Code.ReadedComments:log.comments_readed=op.comments_readed;break;
}

// Insert assigns log.id, which the body and online rows reuse, so this insert must come first.
dbc.Insert(log);
dbc.Insert(new dbMarkerLogBody(){id=log.id,operation=SMarkerOperation.SerializeToBytes(op)});
if(SMarkerOperation.IsOnline(op.src))dbc.Insert(new dbMarkerLogOnline(){id=log.id});

postLogChanged();
}
// Written for the build: the reverse of logAdd for an operation that leaves the local log.
void logRem(SQLite.SQLiteConnection dbc,SMarkerOperation op){
// In the database branch the body row is not deleted here; the TDelMarkerLog trigger from initDB
// removes it with the log row.
if(OnlyMem){log_mem.Remove(op);}else{dbc.Delete<dbMarkerLog>(op.db_id);dbc.Delete<dbMarkerLogOnline>(op.db_id);}
postLogChanged();
}

/// <summary>
/// Converts the GUID to the string form stored in the marker_guid column.
/// </summary>
List<SMarker.Comment> getComments(SQLite.SQLiteConnection dbc,Guid marker_GUID){return getComments(dbc,marker_GUID.ToString());}
List<SMarker.Comment> getComments(SQLite.SQLiteConnection dbc,string marker_guid){
List<SMarker.Comment> ls=new List<SMarker.Comment>();
// Joins each index row with its serialized body and streams the rows; each comment takes the row
// id as its db_id.
foreach(dbMarkerCommentBody rec in dbc.DeferredQuery<dbMarkerCommentBody>("SELECT mc.id AS id, mcb.comment AS comment FROM MarkerComment mc INNER JOIN MarkerCommentBody mcb ON mc.id == mcb.id WHERE mc.marker_guid == ?",marker_guid)){
	SMarker.Comment cm=SMarker.Comment.Deserialize(rec.comment);
	cm.db_id=rec.id;
	ls.Add(cm);
	}

// fromStorage runs on the whole list before it is sorted.
SMarker.fromStorage(ls);

// Comments with id 0 sort after all numbered ones, and ties fall back to db_id, that is insertion
// order; ids 5, 0, 3 end as 3, 5, 0.
ls.Sort(delegate(SMarker.Comment x,SMarker.Comment y){
int ix=x.id==0?int.MaxValue:x.id;
int iy=y.id==0?int.MaxValue:y.id;
int dir=ix-iy;
if(dir!=0)return dir<0?-1:+1;
return (int)(x.db_id-y.db_id);
}
);

return ls;
}

/// <summary>
/// Gives, for each marker, the newest creation time among its Differences comments; GROUP BY yields
/// one row per marker, so Add never meets a duplicate key.
/// </summary>
Dictionary<string,DateTime> fixUpdated(SQLite.SQLiteConnection dbc){
Dictionary<string,DateTime> data=new Dictionary<string,DateTime>();
foreach(dbMarkerComment row in dbc.Query<dbMarkerComment>("SELECT max(mc.created) as created, mc.marker_guid as marker_guid FROM MarkerComment mc WHERE mc.type == ? GROUP BY mc.marker_guid",(int)SMarker.Comment.CommentType.Differences)){
data.Add(row.marker_guid,row.created);
}
return data;
}

/// <summary>
/// Gives, for each marker, the newest time of its non-Differences comments.
/// </summary>
Dictionary<string,DateTime> fixCommented(SQLite.SQLiteConnection dbc){
Dictionary<string,DateTime> data=new Dictionary<string,DateTime>();
foreach(dbMarkerComment row in dbc.Query<dbMarkerComment>("SELECT max(mc.created) as created, mc.marker_guid as marker_guid FROM MarkerComment mc WHERE mc.type != ? GROUP BY mc.marker_guid",(int)SMarker.Comment.CommentType.Differences)){
data.Add(row.marker_guid,row.created);
}
// Drops markers whose only non-Differences comment is a single Status comment; a marker with one
// Status and five Differences comments is removed, while one with a Status and a text comment
// stays.
foreach(dbMarkerComment row in dbc.Query<dbMarkerComment>("SELECT mc.marker_guid as marker_guid FROM MarkerComment mc WHERE mc.type != ? GROUP BY mc.marker_guid HAVING count(*) == 1 AND    (SELECT count(*) FROM MarkerComment mmc WHERE mmc.marker_guid == mc.marker_guid AND mmc.type == ?) == 1",(int)SMarker.Comment.CommentType.Differences,(int)SMarker.Comment.CommentType.Status)){
data.Remove(row.marker_guid);
}
return data;
}


/// <summary>
/// Runs inside a rollback transaction; when the cache is closed or the query throws, the error
/// result is ignored and the method returns 0.
/// </summary>
public int countComments(string marker_guid){
int count=0;
try_transaction_rollback(delegate(SQLiteConnection dbc){
count=dbc.ExecuteScalar<int>("SELECT COUNT(*) FROM MarkerComment WHERE marker_guid == ?",marker_guid);
return ResultInfo.Ok;
}
);
return count;
}

public int countMarkupComments(string marker_guid){
int count=0;
try_transaction_rollback(delegate(SQLiteConnection dbc){
count=dbc.ExecuteScalar<int>("SELECT COUNT(*) FROM MarkerComment WHERE marker_guid == ? AND type == ?",marker_guid,(int)SMarker.Comment.CommentType.Markups);
return ResultInfo.Ok;
}
);
return count;
}

/// <summary>
/// Upserts comments keyed by marker guid plus comment guid; with checkExist false every comment
/// becomes a new row. prev_file_name is set only for Differences comments, which is what
/// FixDiffAndOps searches on.
/// </summary>
void insertComments(SQLite.SQLiteConnection dbc,SMarker marker,List<SMarker.Comment> lst,bool checkExist=true){
SMarker.toStorage(lst);
foreach(SMarker.Comment comment in lst){
dbMarkerComment comm=null;
if(checkExist)comm=dbc.Table<dbMarkerComment>().FirstOrDefault(rec=>rec.marker_guid==marker.guid&&rec.guid==comment.guid);
if(comm!=null){
comm.type=(int)comment.type;
comm.created=comment.created;comm.prev_file_name=comment.type==SMarker.Comment.CommentType.Differences?comment.prev_marker?.snapshot?.filename:null;
dbc.Update(comm);
// The body shares the index row id, so updating by comm.id replaces the matching serialized
// comment.
dbMarkerCommentBody body=new dbMarkerCommentBody(){id=comm.id,comment=SMarker.Comment.SerializeToBytes(comment)};
dbc.Update(body);
}
else{
comm=new dbMarkerComment(){marker_guid=marker.guid,guid=comment.guid,type=(int)comment.type,created=comment.created,prev_file_name=comment.type==SMarker.Comment.CommentType.Differences?comment.prev_marker?.snapshot?.filename:null};
dbc.Insert(comm);
dbMarkerCommentBody body=new dbMarkerCommentBody(){id=comm.id,comment=SMarker.Comment.SerializeToBytes(comment)};
dbc.Insert(body);
}
}
}
void removeComment(SQLite.SQLiteConnection dbc,SMarker marker,SMarker.Comment comment){
// Only the index row is deleted here; the TDelMarkerComment trigger removes the body.
dbc.ExecuteScalar<long>("DELETE FROM MarkerComment WHERE marker_guid == ? AND guid == ?",marker.guid,comment.guid);
}
void removeComments(SQLite.SQLiteConnection dbc,SMarker marker,List<SMarker.Comment> lst){foreach(SMarker.Comment comment in lst)removeComment(dbc,marker,comment);}

/// <summary>
/// When logMemAdd(op) returns true, the change stays in memory and no transaction runs. Otherwise
/// the marker row and a log entry are written in a committed transaction. Codes not listed, or
/// markers that cannot be found, give NoChanges.
/// </summary>
public ResultInfo OperationExec(SMarkerOperation op,SMarker s){
switch(op.code){
// Get changes no marker data and only records a log entry.
case SMarkerOperation.Code.Get:return try_transaction_commit(dbc=>{
logAdd(dbc,op);
return ResultInfo.Ok;
}
);
case SMarkerOperation.Code.Add:
// Copies the incoming marker into a new SMarker; the snapshot flag is true only for Import and
// Convert sources.
s=new SMarker();s.from(op.in_marker,false,true);
if(s.snapshot!=null)addSnapshot(s,op.src==SMarkerOperation.Src.Import||op.src==SMarkerOperation.Src.Convert);
if(logMemAdd(op)){
markersMap.Add(s.GUID,s);
markersList.Add(s);
return ResultInfo.Ok;
}
return try_transaction_commit(dbc=>{
dbMarker body=new dbMarker(){guid=s.guid,marker=SMarker.SerializeToBytes(s)};
dbc.Insert(body);
// The new row id goes back to both the cached marker and op.in_marker, so later Change or Readed
// updates address this row.
s.db_id=body.id;
op.in_marker.db_id=body.id;
// Tags are saved only when addTags reports a change.
if(addTags(s.tags))saveTags(dbc);
logAdd(dbc,op);
return ResultInfo.Ok;
}
);
// Change needs the caller's already-updated marker; with s null it falls through to NoChanges.
case SMarkerOperation.Code.Change:if(s!=null){
if(op.in_marker.snapshot!=null)addSnapshot(s,op.src==SMarkerOperation.Src.Import||op.src==SMarkerOperation.Src.Convert);
if(logMemAdd(op))return ResultInfo.Ok;
return try_transaction_commit(dbc=>{
dbMarker body=new dbMarker(){id=s.db_id,guid=s.guid,marker=SMarker.SerializeToBytes(s)};
dbc.Update(body);
if(addTags(s.tags))saveTags(dbc);
logAdd(dbc,op);
return ResultInfo.Ok;
}
);
}break;
case SMarkerOperation.Code.Delete:s=op.in_marker;
// A marker without a row id is reloaded by GUID so the delete can target its row.
if(s.db_id==0)s=GetBody(op.in_marker.GUID,0);
if(s!=null){
if(logMemAdd(op)){
markersMap.Remove(s.GUID);
markersList.Remove(s);
return ResultInfo.Ok;
}
return try_transaction_commit(dbc=>{
dbc.Delete<dbMarker>(s.db_id);
dbc.ExecuteScalar<long>("DELETE FROM MarkerComment WHERE marker_guid == ?",s.guid);
storage.DeleteDir(s.guid);
// The Delete entry is logged only when clearLogDeletedMarkerAndCheckAdded returns false.
if(!clearLogDeletedMarkerAndCheckAdded(dbc,s))logAdd(dbc,op);
return ResultInfo.Ok;
}
);
}break;
// Without a caller-supplied marker, the body is loaded by GUID and db_id.
case SMarkerOperation.Code.Readed:s=s!=null?s:GetBody(op.in_marker.GUID,op.in_marker.db_id);
if(s!=null){
s.unread=false;
if(logMemAdd(op))return ResultInfo.Ok;
return try_transaction_commit(dbc=>{
dbMarker body=new dbMarker(){id=s.db_id,guid=s.guid,marker=SMarker.SerializeToBytes(s)};
dbc.Update(body);
logAdd(dbc,op);
return ResultInfo.Ok;
}
);
}break;
case SMarkerOperation.Code.AddComments:
s=s!=null?s:GetBody(op.in_marker.GUID,op.in_marker.db_id);if(s!=null){
// textcomment stays true only if every new comment is Differences; any other type, such as a text
// or Markups comment, resets unread_comments to 0.
bool textcomment=true;
foreach(SMarker.Comment comment in op.in_comments){
// Attachment and Markups comments that carry data_original have that data stored through
// addAttachment.
if((comment.type==SMarker.Comment.CommentType.Attachment||comment.type==SMarker.Comment.CommentType.Markups)&&(comment.data_original!=null)){
addAttachment(s,comment,op.src==SMarkerOperation.Src.Import||op.src==SMarkerOperation.Src.Convert);
}
if(comment.type!=SMarker.Comment.CommentType.Differences)textcomment=false;
}
// For a marker without a server id, both counters move up by the number of new comments, so 4 and
// 4 with two comments become 6 and 6. On an upload failure, OperationComplete resets
// last_request_order_comments to last_order_comments.
if(s.id==0){
s.last_order_comments+=op.in_comments.Count;
s.last_request_order_comments+=op.in_comments.Count;
}
if(!textcomment){
s.unread_comments=0;
}
if(logMemAdd(op)){
s.insertComments(op.in_comments);
return ResultInfo.Ok;
}
return try_transaction_commit(dbc=>{
dbMarker body=new dbMarker(){id=s.db_id,guid=s.guid,marker=SMarker.SerializeToBytes(s)};
dbc.Update(body);
// checkExist false: these comments are always inserted as new rows.
insertComments(dbc,s,op.in_comments,false);
logAdd(dbc,op);
return ResultInfo.Ok;
}
);
}break;
case SMarkerOperation.Code.ReadedComments:s=s!=null?s:GetBody(op.in_marker.GUID,op.in_marker.db_id);
if(s!=null){
s.unread_comments=0;
if(logMemAdd(op))return ResultInfo.Ok;
return try_transaction_commit(dbc=>{
dbMarker body=new dbMarker(){id=s.db_id,guid=s.guid,marker=SMarker.SerializeToBytes(s)};
dbc.Update(body);
logAdd(dbc,op);
return ResultInfo.Ok;
}
);
}break;
// FileUpload changes no marker data and only logs the operation.
case SMarkerOperation.Code.FileUpload:
if(logMemAdd(op))return ResultInfo.Ok;
return try_transaction_commit(dbc=>{
logAdd(dbc,op);
return ResultInfo.Ok;
}
);
}
return new ResultInfo(Result.NoChanges);
}

/// <summary>
/// Rewrites the serialized marker stored at s.db_id without adding a log entry.
/// </summary>
public ResultInfo SaveChangesBody(SMarker s){
return try_transaction_commit(dbc=>{
dbMarker body=new dbMarker(){id=s.db_id,guid=s.guid,marker=SMarker.SerializeToBytes(s)};
dbc.Update(body);
return ResultInfo.Ok;
}
);
}

/// <summary>
/// Replaces only the serialized operation for op.db_id; the dbMarkerLog index row keeps its code,
/// guid and counts.
/// </summary>
public ResultInfo SaveChanges(SMarkerOperation op){
return try_transaction_commit(dbc=>{
dbMarkerLogBody body=new dbMarkerLogBody(){id=op.db_id,operation=SMarkerOperation.SerializeToBytes(op)};
dbc.Update(body);
return ResultInfo.Ok;
}
);
}

/// <summary>
/// Bits in uploading_fields that checkModificationIgnored compares itself.
/// </summary>
const ulong FIELD_SNAPSHOT=0x1000;
const ulong FIELD_INTERNAL_PROPERTIES=0x400000;

void checkModificationIgnored(SMarkerOperation op){
// Only local Change operations that have both markers and some uploaded fields are checked.
if(((op.code!=SMarkerOperation.Code.Change)||(op.src==SMarkerOperation.Src.Remote)||(op.src==SMarkerOperation.Src.Convert)||(op.in_marker==null)||(op.out_marker==null))||(op.uploading_fields==0))return;
UInt64 fields=op.uploading_fields;
// The two masks share no bits, so adding them gives 0x401000, the same as combining them with OR.
fields&=FIELD_INTERNAL_PROPERTIES+FIELD_SNAPSHOT;
if((fields&FIELD_SNAPSHOT)!=0){if(Marker.Snapshot.IsEquals(op.in_marker.snapshot,op.out_marker.snapshot,true))fields&=~FIELD_SNAPSHOT;}
if((fields&FIELD_INTERNAL_PROPERTIES)!=0){if(SMarker.InternalProperties.isEquals(op.in_marker.internal_properties,op.out_marker.internal_properties))fields&=~FIELD_INTERNAL_PROPERTIES;}
// Any bit still set means that field differs but was not applied. Fields 0x401000 with equal
// snapshots and different internal properties report 0x400000 as ModificationIgnored.
if(fields!=0){
op.uploading_fields=fields;op.result=new SMarkerOperation.Result(){id=(int)amazon.lib.Result.ModificationIgnored};ErrorsAdd(op);
}
}

/// <summary>
/// A null or non-Differences comment does nothing. Otherwise it builds a Change error operation for
/// a nonzero errTime (ModificationIgnored) and another for a nonzero errPermission (Forbidden). The
/// error value goes into uploading_fields, and the input comment with the same GUID is attached
/// when present.
/// </summary>
void CheckDiffErrors(SMarkerOperation op,SMarker.Comment cs){
if(cs==null)return;
if(cs.type==SMarker.Comment.CommentType.Differences){
if(cs.errTime!=0){
SMarkerOperation errop=new SMarkerOperation(){code=SMarkerOperation.Code.Change,in_marker=op.in_marker,in_comments=new List<SMarker.Comment>(),out_marker=op.in_marker,out_comments=new List<SMarker.Comment>()};
errop.out_comments.Add(cs);
if(op.in_comments!=null)foreach(SMarker.Comment incm in op.in_comments){if(incm.GUID==cs.GUID){errop.in_comments.Add(incm);break;}}
errop.uploading_fields=(ulong)cs.errTime;
errop.result=new SMarkerOperation.Result(){id=(int)amazon.lib.Result.ModificationIgnored};
errop.results=new List<SMarkerOperation.Result>();errop.results.Add(errop.result);
ErrorsAdd(errop);
}
if(cs.errPermission!=0){
SMarkerOperation errop=new SMarkerOperation(){code=SMarkerOperation.Code.Change,in_marker=op.in_marker,in_comments=new List<SMarker.Comment>(),out_marker=op.in_marker,out_comments=new List<SMarker.Comment>()};
errop.out_comments.Add(cs);
if(op.in_comments!=null)foreach(SMarker.Comment incm in op.in_comments){if(incm.GUID==cs.GUID){errop.in_comments.Add(incm);break;}}
errop.uploading_fields=(ulong)cs.errPermission;
errop.result=new SMarkerOperation.Result(){id=(int)amazon.lib.Result.Forbidden};
errop.results=new List<SMarkerOperation.Result>();errop.results.Add(errop.result);
ErrorsAdd(errop);
}
}
}

/// <summary>
/// Copies the new snapshot links from op.out_marker into pending AddComments log operations and
/// stored Differences comments whose previous snapshot has the same file name, so
/// op.out_marker.snapshot must be set.
/// </summary>
void FixDiffAndOps(SQLite.SQLiteConnection dbc,SMarker marker,SMarkerOperation op){
string filename=op.out_marker.snapshot.filename;
string guid=op.in_marker.guid;

//if exist added op with uploaded diff => fix link!
int code=(int)SMarkerOperation.Code.AddComments;
foreach(dbMarkerLog rec in dbc.Table<dbMarkerLog>().Where(rec=>rec.guid==guid&&rec.code==code)){
	byte[] d=dbc.Find<dbMarkerLogBody>(rec.id).operation;
	SMarkerOperation oper=SMarkerOperation.Deserialize(d);
	List<SMarker.Comment> comments=oper.in_comments;
	if(comments!=null){
		foreach(SMarker.Comment comm in comments){
			// Only the first matching comment in each logged operation is updated and saved.
			if((comm.type==SMarker.Comment.CommentType.Differences)&&(comm.prev_marker!=null)&&(comm.prev_marker.snapshot!=null)&&string.Equals(comm.prev_marker.snapshot.filename,filename)){
			comm.prev_marker.snapshot.links=op.out_marker.snapshot.links;
			// In memory-only mode the rewritten operation is not saved.
			if(!OnlyMem)dbc.Update(new dbMarkerLogBody(){id=rec.id,operation=SMarkerOperation.SerializeToBytes(oper)});
			break;
			}
		}
	}
}
int type=(int)SMarker.Comment.CommentType.Differences;
//if exist diff comment => fix link!
foreach(dbMarkerComment rec in dbc.Table<dbMarkerComment>().Where(rec=>rec.marker_guid==marker.guid&&rec.type==type&&rec.prev_file_name==filename)){
	dbMarkerCommentBody comm=dbc.Find<dbMarkerCommentBody>(rec.id);
	SMarker.Comment cmr=SMarker.Comment.Deserialize(comm.comment);
	cmr.prev_marker.snapshot.links=op.out_marker.snapshot.links;
	comm.comment=SMarker.Comment.SerializeToBytes(cmr);
	dbc.Update(comm);
	// Only the first stored comment that matches is rewritten.
	break;
}
}


/// <summary>
/// Runs with checkOnlyMem false, so it works in memory-only mode too. An operation succeeds when it
/// has no results list or its result is Ok.
/// </summary>
public ResultInfo OperationComplete(SMarkerOperation op){return try_transaction_commit(dbc=>{
bool success=op.results==null?true:op.result.ResInfo.IsOk;

// True for every non-Remote operation and for Remote ones that succeeded; a failed Remote
// operation is only logged in the else-if branch.
if((op.src!=SMarkerOperation.Src.Remote)||(op.src==SMarkerOperation.Src.Remote&&success)){
if(success){
if(op.src!=SMarkerOperation.Src.Remote){
logRem(dbc,op);
}

// Every successful operation reaches Custom.OperationDone, whatever its source.
Custom.OperationDone(dbc,op);
}else{
switch(op.code){
	case SMarkerOperation.Code.Get:break;
	case SMarkerOperation.Code.Add:
		ErrorsAdd(op);
	break;
	case SMarkerOperation.Code.AddComments:
		int resultId=op.result.id;
		// Only connection and upload failures reset the request counter and report the error;
		// other results go through checkModificationIgnored.
		if((resultId==(int)SMarkerOperation.Result.Id.REMOTE_CONNECTION_FAILED)||(resultId==(int)SMarkerOperation.Result.Id.MODIFICATION_UPLOAD_FAILED)){
		SMarker s=op.in_marker;s=s!=null?s:GetBody(op.in_marker.GUID,op.in_marker.db_id);
		if(s!=null){
			s.last_request_order_comments=s.last_order_comments;
			if(OnlyMem){
				markersMap[s.GUID].last_request_order_comments=s.last_request_order_comments;
			}else{
				dbMarker body=new dbMarker(){id=s.db_id,guid=s.guid,marker=SMarker.SerializeToBytes(s)};
				dbc.Update(body);
			}
		}
		ErrorsAdd(op);
		}else{
		checkModificationIgnored(op);
		}
	break;
	case SMarkerOperation.Code.Readed:
		// A Forbidden entry anywhere in results marks the marker unread again and saves it.
		if(op.results!=null)foreach(SMarkerOperation.Result r in op.results){
			switch(r.id){
			case (int)amazon.lib.Result.Forbidden:
			SMarker s=op.in_marker;s=s!=null?s:GetBody(op.in_marker.GUID,op.in_marker.db_id);
			if(s!=null){
			s.unread=true;
			dbMarker body=new dbMarker(){id=s.db_id,guid=s.guid,marker=SMarker.SerializeToBytes(s)};
			dbc.Update(body);
			}
			break;
			}
		}
	break;
	case SMarkerOperation.Code.ReadedComments:
		if(op.results!=null)foreach(SMarkerOperation.Result r in op.results){
			switch(r.id){
			case (int)amazon.lib.Result.Forbidden:
			SMarker s=op.in_marker;s=s!=null?s:GetBody(op.in_marker.GUID,op.in_marker.db_id);
			if(s!=null){
			s.unread_comments=-1;
			dbMarker body=new dbMarker(){id=s.db_id,guid=s.guid,marker=SMarker.SerializeToBytes(s)};
			dbc.Update(body);
			}
			break;
			}
		}
	break;
	case SMarkerOperation.Code.Change:
		checkModificationIgnored(op);

		// In memory-only mode the stored marker takes the returned snapshot but keeps the local
		// links and file name when the snapshots compare equal. It then returns early, skipping
		// FixDiffAndOps, the status handling and the log-row delete.
		if((op.out_marker!=null)&&(op.out_marker.snapshot!=null)) {
			if(OnlyMem){
				SMarker sm=markersMap[op.in_marker.GUID];
				sm.snapshot=op.out_marker.snapshot;
				SMarker inMarker=op.in_marker;
				if((sm!=null)&&Marker.Snapshot.IsEquals(inMarker.snapshot,sm.snapshot,true)){
					sm.snapshot.links=inMarker.snapshot.links;
					sm.snapshot.filename=inMarker.snapshot.filename;
				}
				Marker pm=Marker.api.GetLoaded(sm.GUID);
				if(pm!=null)Marker.api.postOnMarkerChanged(pm,Marker.Field.Snapshot);
				return ResultInfo.Ok;
			}else{
				// Reloads the stored body and hands its snapshot to op.out_marker. When it equals
				// the sent snapshot, the body keeps the sent links and file name and is saved.
				SMarker body=GetBody(op.in_marker.GUID,op.in_marker.db_id);
				if((body!=null)&&(body.snapshot!=null)){
					op.out_marker.snapshot=body.snapshot;
					SMarker inMarker=op.in_marker;
					if((body!=null)&&Marker.Snapshot.IsEquals(inMarker.snapshot,body.snapshot,true)){
						body.snapshot.links=inMarker.snapshot.links;
						body.snapshot.filename=inMarker.snapshot.filename;
						dbMarker br=new dbMarker(){id=body.db_id,guid=body.guid,marker=SMarker.SerializeToBytes(body)};
					dbc.Update(br);
					}
				}
			}
		}

		FixDiffAndOps(dbc,op.in_marker,op);

		// After a Status or CustomStatus upload, the body joins the List<SMarker> in op.EXTRAS
		// when the caller supplies one; otherwise its permalink is made at once.
		if((op.uploading_fields&(ulong)(Marker.Field.Status|Marker.Field.CustomStatus))!=0){
			SMarker body=GetBody(op.in_marker.GUID,op.in_marker.db_id);
			if((body!=null)&&(body.snapshot!=null)){
				if(op.EXTRAS is List<SMarker> markers_bundle){
				markers_bundle.Add(body);
				}else Marker.makePermalinkForStatusComment(body);
			}
		}

		SMarker.Comment cs=null;
		if(op.out_comments!=null){
		if(op.out_comments.Count!=0){
		// Takes the first Status comment the server returned.
		foreach(SMarker.Comment mc in op.out_comments){if(mc.type==SMarker.Comment.CommentType.Status){cs=mc;break;}}
		if(cs!=null)if(OnlyMem){
			SMarker s=markersMap[op.in_marker.GUID];
			if((s!=null)&&(s.snapshot!=null)&&s.insertComments(op.out_comments)>0){
			}else{
			Marker.makePermalinkForStatusComment(s);
			}
		}else{
		int type=(int)cs.type;
		// Gives the newest stored Status comment the returned snapshot, sets it as
		// last_status_comment on a freshly loaded body and notifies the loaded marker.
		foreach(dbMarkerComment rec in dbc.DeferredQuery<dbMarkerComment>("SELECT * FROM MarkerComment WHERE type == ? AND marker_guid == ? ORDER BY created DESC LIMIT 1",type,op.in_marker.guid)){
			var comm=dbc.Find<dbMarkerCommentBody>(rec.id);
			SMarker.Comment cm=SMarker.Comment.Deserialize(comm.comment);
			cm.snapshot=cs.snapshot;
			comm.comment=SMarker.Comment.SerializeToBytes(cm);
			dbc.Update(comm);

			SMarker s=GetBody(op.in_marker.GUID,op.in_marker.db_id);
			if(s!=null){
				s.last_status_comment=cm;
				Marker pm=Marker.api.GetLoaded(s.GUID);
				if(pm!=null)Marker.api.postOnMarkerChanged(pm,Marker.Field.Snapshot);
			}
		}
		}
		}
		}
	break;
	// NotFound means the server has no such marker, so the local log is cleared and listeners hear
	// of a deletion. Forbidden makes the marker visible again.
	case SMarkerOperation.Code.Delete:if(op.result.id==(int)amazon.lib.Result.NotFound){
		// This nested call joins the outer transaction, so the outer call commits it. With the
		// default checkOnlyMem it does nothing in memory-only mode.
		try_transaction_commit(dbc2=>{
		clearLogDeletedMarkerAndCheckAdded(dbc2,op.in_marker);return ResultInfo.Ok;});
		Marker p=Marker.api.GetLoaded(op.in_marker.GUID);
		if(p!=null)Marker.api.postOnMarkerDeleted(p);
	}else if(op.result.id==(int)amazon.lib.Result.Forbidden){
		SMarker body=GetBody(op.in_marker.GUID,op.in_marker.db_id);
		if(body!=null){
			body.hidden=false;
			if(OnlyMem){
				markersMap[op.in_marker.GUID].hidden=false;
			}else{
				dbMarker lb=new dbMarker(){id=body.db_id,guid=body.guid,marker=SMarker.SerializeToBytes(body)};
				dbc.Update(lb);
			}
			Marker p=Marker.api.GetLoaded(body.GUID);
			if(p!=null)Marker.api.postOnMarkerChanged(p,Marker.Field.Visibility);
		}
	}
	break;
	case SMarkerOperation.Code.Hide:case SMarkerOperation.Code.Unhide:
		// The XOR is true for a Hide that failed with anything but NotFound, and for an Unhide
		// that failed with NotFound. hidden becomes false for the first case and true for the
		// second.
		if(op.code==SMarkerOperation.Code.Hide^op.result.id==(int)amazon.lib.Result.NotFound){
		SMarker s=op.in_marker;s=s!=null?s:GetBody(op.in_marker.GUID,op.in_marker.db_id);
		if(s!=null){
		s.hidden=op.code==SMarkerOperation.Code.Unhide;
		if(OnlyMem){
			markersMap[op.in_marker.GUID].hidden=s.hidden;
		}else{
			dbMarker body=new dbMarker(){id=s.db_id,guid=s.guid,marker=SMarker.SerializeToBytes(s)};
			dbc.Update(body);
		}
		Marker p=Marker.api.GetLoaded(s.GUID);
		if(p!=null)Marker.api.postOnMarkerChanged(p,Marker.Field.Visibility);
		}
		}
	break;
	case SMarkerOperation.Code.File_Delete_Image:{
		SMarker s=op.in_marker;s=s!=null?s:GetBody(op.in_marker.GUID,op.in_marker.db_id);
		if(s!=null)
		if((s.snapshot!=null)&&(s.snapshot.image!=null)&&s.snapshot.image.canDelete){
		s.snapshot.image=null;
		if(OnlyMem){
			SMarker ss=markersMap[op.in_marker.GUID];
			ss.snapshot.image=null;
		}else{
			dbMarker body=new dbMarker(){id=s.db_id,guid=s.guid,marker=SMarker.SerializeToBytes(s)};
			dbc.Update(body);
		}
		}
	}break;
	case SMarkerOperation.Code.File_Delete_Marker:{
		SMarker s=op.in_marker;s=s!=null?s:GetBody(op.in_marker.GUID,op.in_marker.db_id);
		// Clears the whole snapshot through snapshot.clear().
		if(s!=null)if(s.snapshot!=null){
		s.snapshot.clear();
		if(OnlyMem){
			SMarker ss=markersMap[op.in_marker.GUID];
			ss.snapshot.clear();
		}else{
			dbMarker body=new dbMarker(){id=s.db_id,guid=s.guid,marker=SMarker.SerializeToBytes(s)};
			dbc.Update(body);
		}
		}
	}break;
	case SMarkerOperation.Code.File_Delete_LCF:{
		SMarker s=op.in_marker;s=s!=null?s:GetBody(op.in_marker.GUID,op.in_marker.db_id);
		// Drops only the issue parameters of the snapshot.
		if(s!=null)if(s.snapshot!=null && s.snapshot.issue_params!=null){
		s.snapshot.issue_params=null;
		if(OnlyMem){
			SMarker ss=markersMap[op.in_marker.GUID];
			ss.snapshot.issue_params=null;
		}else{
			dbMarker body=new dbMarker(){id=s.db_id,guid=s.guid,marker=SMarker.SerializeToBytes(s)};
			dbc.Update(body);
		}
		}
	}break;
	}
}
}else if(Marker.api.web.MarkerOperationEnabled()){
	Log.Write("Operation "+op.code+" uuid:"+op.in_marker?.guid+" failed to echo: "+op.result.id);
}
// Every path that reaches here deletes the log row, whatever the outcome; the trigger removes its
// body.
dbc.Delete<dbMarkerLog>(op.db_id);
return ResultInfo.Ok;
}

,false,false);}
/// <summary>
/// Deletes the stored directory of markers that have a server id, a done category and are posted.
/// Markers whose snapshot has an empty Original link are skipped.
/// </summary>
internal void unloadClosedIssuesContent(List<Marker> markersList){
foreach(Marker marker in markersList){
if(marker.Id!=0 && Marker.api.Custom.IsCategoryDone(marker)){
if(marker.snapshot!= null && string.IsNullOrEmpty(marker.snapshot.Links.Original)){
continue;
}
if(!marker.isPosted){
continue;
}
storage.DeleteDir(marker.GUID.ToString());}
}
}

/// <summary>
/// Starts a transaction when none is open and always rolls back the one it started, even when func
/// returns Ok, so any writes func makes there are discarded. Exceptions are logged, and are
/// returned as a ResultInfo unless isThrow is set.
/// </summary>
internal ResultInfo try_transaction_rollback(Func<SQLite.SQLiteConnection,ResultInfo> func,bool isThrow=false,bool throwException=false){
isThrow|=throwException;
var dbc=sqlc;if(dbc==null){Log.Write("MarkerAPI.Cache.try_transaction_rollback: closed");Log.Write(Environment.StackTrace);if(!isThrow)return new ResultInfo(Result.UnexpectedError,"MarkersCache is closed",null);}
lock(dbc){
bool started=dbc.IsInTransaction;
try{
if(!started)dbc.BeginTransaction();
return func(dbc);
}catch(Exception ex){
Log.Write(ex.ToString());if(isThrow)throw;
return ResultInfo.FromException(ex);
}finally{
if(!started){
try{dbc.Rollback();}catch{}
}
}
}
}
/// <summary>
/// Commits only a transaction it started and only when func returns Ok; nested calls leave the
/// commit or rollback to the outermost caller. checkOnlyMem false lets the call run even in
/// memory-only mode.
/// </summary>
// The other caches name the flags differently: throwException/thorw_ex rethrow like isThrow, throwPanic
// throws when the cache is closed, use_transaction/useTransaction false runs func without a transaction,
// trace logs how long func took.
internal ResultInfo try_transaction_commit(Func<SQLite.SQLiteConnection,ResultInfo> func,bool isThrow=false,bool checkOnlyMem=true,bool throwException=false,bool throwPanic=false,bool use_transaction=true,bool thorw_ex=false,bool useTransaction=true,bool trace=false){
// Merges the alternative flag names into isThrow and use_transaction.
isThrow|=throwException||thorw_ex;use_transaction&=useTransaction;
if(throwPanic&&sqlc==null)throw new InvalidOperationException("MarkersCache is closed");
// The recursive call leaves trace at its default false, so the time is logged once, around the
// whole call.
if(trace){var sw=Stopwatch.StartNew();try{return try_transaction_commit(func,isThrow,checkOnlyMem,use_transaction:use_transaction);}finally{Log.Write("MarkerAPI.Cache.try_transaction_commit: "+sw.ElapsedMilliseconds+" ms");}}
// Because of this, the transaction branches of OperationExec do nothing in memory-only mode.
if(checkOnlyMem&&OnlyMem)return new ResultInfo(Result.NoChanges);
var dbc=sqlc;if(dbc==null){Log.Write("MarkerAPI.Cache.try_transaction_commit: closed");Log.Write(Environment.StackTrace);if(!isThrow)return new ResultInfo(Result.UnexpectedError,"MarkersCache is closed",null);}
if(IsReadOnly){Log.Write("MarkerAPI.Cache.try_transaction_commit: ReadOnly");Log.Write(Environment.StackTrace);return new ResultInfo(Result.AccessDenied,"MarkersCache is ReadOnly",null);}
lock(dbc){
// With use_transaction false the call counts as already started, so func runs with no Begin,
// Commit or Rollback of its own.
bool started=dbc.IsInTransaction||!use_transaction;
try{
if(!started)dbc.BeginTransaction();
ResultInfo result=func(dbc);
if(!started){
if(result.res==Result.Ok)dbc.Commit();
else dbc.Rollback();
}
return result;
}catch(Exception ex){
Log.Write(ex.ToString());
if(!started){
try{dbc.Rollback();}catch{}
}
if(isThrow)throw;
return ResultInfo.FromException(ex);
}
}
}
/// <summary>
/// Accepts the schema only when the version and every feature parameter equal 1, the values initDB
/// writes; a stale index is dropped along the way.
/// </summary>
bool validateDB(SQLite.SQLiteConnection dbc){
int p1=dbc.Find<ParamAsInt>(ParamAsInt.Id.INT_VERSION).value;
if(p1!=1)return false;

dbc.Execute("DROP INDEX IF EXISTS IMarkerCommentMguidGuid");

p1=dbc.Find<ParamAsInt>(ParamAsInt.Id.LOG_LAST_BYTES).value;if(p1!=1)return false;
p1=dbc.Find<ParamAsInt>(ParamAsInt.Id.MARKER_HIDED).value;if(p1!=1)return false;
p1=dbc.Find<ParamAsInt>(ParamAsInt.Id.MARKER_LOG).value;if(p1!=1)return false;
p1=dbc.Find<ParamAsInt>(ParamAsInt.Id.ATTACHMENT_BODY).value;if(p1!=1)return false;
p1=dbc.Find<ParamAsInt>(ParamAsInt.Id.SNAPSHOT_BODY).value;if(p1!=1)return false;
p1=dbc.Find<ParamAsInt>(ParamAsInt.Id.MARKER_BODY).value;if(p1!=1)return false;

return true;
}
void initDB(SQLite.SQLiteConnection dbc){
dbc.CreateTable<ParamAsBlob>();
ParamAsBlob p=new ParamAsBlob();
// Inserts placeholder rows with ids 1 to 31; the ParamAsInt calls below change rows by id and do
// not insert.
for(int i=1;i<32;i++){p.id=i;dbc.Insert(p);}
dbc.Update(new ParamAsInt(){id=ParamAsInt.Id.INT_VERSION,value=1});
dbc.Update(new ParamAsInt(){id=ParamAsInt.Id.LOG_LAST_BYTES,value=1});
dbc.Update(new ParamAsInt(){id=ParamAsInt.Id.MARKER_HIDED,value=1});
dbc.Update(new ParamAsInt(){id=ParamAsInt.Id.MARKER_LOG,value=1});
dbc.Update(new ParamAsInt(){id=ParamAsInt.Id.ATTACHMENT_BODY,value=1});
dbc.Update(new ParamAsInt(){id=ParamAsInt.Id.SNAPSHOT_BODY,value=1});
dbc.Update(new ParamAsInt(){id=ParamAsInt.Id.MARKER_BODY,value=1});
dbc.CreateTable<dbMarker>();
dbc.CreateTable<dbMarkerComment>();dbc.CreateTable<dbMarkerCommentBody>();
dbc.CreateTable<dbMarkerLog>();dbc.CreateTable<dbMarkerLogOnline>();dbc.CreateTable<dbMarkerLogBody>();
// The triggers delete a body row whenever its index row goes, so callers only delete from
// MarkerComment and MarkerLog.
dbc.Execute("CREATE TRIGGER TDelMarkerComment AFTER DELETE ON MarkerComment BEGIN DELETE FROM MarkerCommentBody WHERE id==old.id; END");
dbc.Execute("CREATE TRIGGER TDelMarkerLog AFTER DELETE ON MarkerLog BEGIN DELETE FROM MarkerLogBody WHERE id==old.id; END");
// Each sub-cache creates its own tables on the same connection.
searchsets.initDB(dbc);
favoriteattribs.initDB(dbc);
linkpresets.initDB(dbc);
presets.initDB(dbc);
filterPresets.initDB(dbc);
appearsets.initDB(dbc);
}
}
}
}

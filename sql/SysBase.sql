-- SysBase 数据库中本页面用到的表和存储过程（SQL Server）
create table FileUplad (
    iRecNo int identity(1,1) primary key,
    iFormID int,
    sTableName varchar(100),
    iTableRecNo int,
    sYearMonth varchar(10),
    sFileName nvarchar(400),
    sFileShowName nvarchar(400),
    sUserID varchar(50),
    dInputDate datetime,
    sImageID varchar(100),
    iType int
)
GO
-- 删除本表单、本表中记录已不存在的图片（正在编辑的记录除外），返回其文件路径 sPath
create procedure SpGetFilePathWithoutData @iFormID int, @sTableName varchar(100), @iTableRecNo int
as
begin
    set nocount on
    declare @sql nvarchar(max) = N'delete f output deleted.sYearMonth + ''/'' + cast(deleted.iFormID as varchar(20)) + ''_'' + deleted.sTableName + ''_''
        + cast(deleted.iTableRecNo as varchar(20)) + ''_'' + deleted.sImageID + ''_'' + deleted.sFileName as sPath
        from FileUplad f where f.iFormID = @iFormID and f.sTableName = @sTableName and f.iTableRecNo <> @iTableRecNo
        and not exists (select 1 from ' + quotename(@sTableName) + N' t where t.iRecNo = f.iTableRecNo)'
    exec sp_executesql @sql, N'@iFormID int, @sTableName varchar(100), @iTableRecNo int', @iFormID, @sTableName, @iTableRecNo
end
GO
